using CyneZo;
using MqCenCore;

namespace MqRulesNET
{
    /// <summary>
    /// MqFieldMacroHelper: resolves the field macros of a project, a field's name in brackets:
    /// "[Email_1]". With no record (recordID 0) a macro resolves to the field's ID.
    /// </summary>
    public class MqFieldMacroHelper
    {
        private readonly VNProject _project;

        public MqFieldMacroHelper(VNProject project, int recordID)
        {
            _project = project;
        }

        /// <summary>The ID of the field of the macro; "" when the project has no such field</summary>
        public string ResolveMacro(string fieldMacro)
        {
            string name = fieldMacro.Trim().TrimStart('[').TrimEnd(']');
            Field field = _project.Fields.GetFirstField(name);
            return field == null ? "" : field.ID.ToString();
        }
    }
}
