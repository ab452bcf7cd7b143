namespace MqCenCore
{
    public partial class VNProject
    {
        /// <summary>Loads the project's data stores and fields again, as they are saved now</summary>
        public void Refresh()
        {
            _dataStores = null;
            Open();
        }
    }
}
