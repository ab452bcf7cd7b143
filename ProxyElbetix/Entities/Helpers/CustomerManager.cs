/*
 * Finds and adds the bank's customers as records of a session's Customers project, which the
 * constructor opens once and keeps. Both methods reach that project's fields through the names
 * declared in DtsFields. GetIDFromExternalID asks the table that holds ExternalID for a row with
 * the bank's id and returns the record it reports. Create copies the bank's customer answer field
 * by field into a record string and adds it.
 */
using CyneZo;
using MqCenCore;

namespace ProxyElbetix.Entities.Helpers
{
    /// <summary>
    /// CustomerManager: the bank's customers as records of the product's Customers project, found by the bank's
    /// customer id (ExternalID).
    /// </summary>
    public class CustomerManager
    {
        /// <summary>
        /// Names of the Customers fields this class uses; Create sets every one of them.
        /// </summary>
        public static class DtsFields
        {
            public static readonly DeclaredDtsField ExternalID = new DeclaredDtsField(0, "ExternalID");
            public static readonly DeclaredDtsField SourceType = new DeclaredDtsField(0, "SourceType");
            public static readonly DeclaredDtsField FirstName = new DeclaredDtsField(0, "FirstName");
            public static readonly DeclaredDtsField LastName = new DeclaredDtsField(0, "LastName");
            public static readonly DeclaredDtsField SecondLastName = new DeclaredDtsField(0, "SecondLastName");
            public static readonly DeclaredDtsField Birthdate = new DeclaredDtsField(0, "Birthdate");
            public static readonly DeclaredDtsField AddressStreet = new DeclaredDtsField(0, "AddressStreet");
            public static readonly DeclaredDtsField AddressNumber = new DeclaredDtsField(0, "AddressNumber");
            public static readonly DeclaredDtsField City = new DeclaredDtsField(0, "City");
            public static readonly DeclaredDtsField StateOrProvince = new DeclaredDtsField(0, "StateOrProvince");
            public static readonly DeclaredDtsField PostalCode = new DeclaredDtsField(0, "PostalCode");
        }

        private readonly VNProject _project;

        public CustomerManager(MqCensusSessionCore session)
        {
            // Opened here once, so every later call reads fields and data stores from this one
            // project object.
            _project = session.OpenProject(VNProject.ProjTemplate.Customers);
        }

        /// <summary>The record of the customer; ChoiceTable.ID_NotFound when there is none</summary>
        public int GetIDFromExternalID(string externalID)
        {
            int id;
            Field field = _project.Fields.GetField(DtsFields.ExternalID);
            // Single quotes are doubled first, as in an SQL literal: O'Neil is sent as O''Neil.
            // The result is what RecordExists writes to id, not what it returns, and a null
            // externalID throws before the call.
            new DBTable(_project.DataStore(field.TableDSType), field.Table).RecordExists(field.Name, externalID.Replace("'", "''"), out id);
            return id;
        }

        /// <summary>Adds the customer from the bank's information; returns its record, 0 when it could not be added</summary>
        public int Create(string externalID, RespuestaWsCCObtieneInformacionCliente info, int sourceType)
        {
            FieldValueCollection values = new FieldValueCollection(_project);
            values.Add(DtsFields.ExternalID, externalID);
            values.Add(DtsFields.SourceType, sourceType.ToString());
            values.Add(DtsFields.FirstName, info.Nombre);
            values.Add(DtsFields.LastName, info.ApellidoPaterno);
            values.Add(DtsFields.SecondLastName, info.ApellidoMaterno);
            values.Add(DtsFields.Birthdate, info.FechaNacimiento);
            values.Add(DtsFields.AddressStreet, info.Calle);
            values.Add(DtsFields.AddressNumber, info.NumeroExterior);
            values.Add(DtsFields.City, info.Municipio);
            values.Add(DtsFields.StateOrProvince, info.Estado);
            values.Add(DtsFields.PostalCode, info.CodigoPostal);
            string record = values.ToStringIDs();
            bool urlDecode = true;
            // Record.Add takes both arguments by ref, hence the locals; its number is returned
            // unchanged.
            return _project.MqProject.Record.Add(ref record, ref urlDecode);
        }
    }
}
