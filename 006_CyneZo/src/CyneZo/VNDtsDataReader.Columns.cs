namespace CyneZo
{
    public partial class VNDtsDataReader
    {
        /// <summary>
        /// The column of a data row that holds the DTS field: the field's name; null for an unknown field.
        /// </summary>
        private string GetRowColumnName(int iFldID)
        {
            // An unknown ID gives null, so the callers read null or set nothing.
            Field oField = m_oFlds.GetField(iFldID);
            return oField == null ? null : oField.Name;
        }
    }
}
