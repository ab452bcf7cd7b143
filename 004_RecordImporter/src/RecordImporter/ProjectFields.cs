using MqCenCore;

namespace RecordImporter
{
    // The other halves of the partial classes: the projects they are given

    public partial class DataTableConverter
    {
        VNProject _VNProject;
    }

    public partial class MappedUserGroup
    {
        VNProject _projectUsers;
    }

    public partial class RecordImporterManager
    {
        VNProject _projectImportTo;
    }
}
