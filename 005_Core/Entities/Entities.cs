using System.Collections.Generic;
using System.Linq;
using Entities.Common;
using MqUtilsNET;

namespace Entities.Common
{
    public enum ErrorId
    {
        InvalidParameters = 1,
        ExceptionId = 2
    }

    /// <summary>
    /// ErrorCode: an error of an operation and its message.
    /// </summary>
    public class ErrorCode
    {
        public ErrorId Id { get; set; }
        public string Message { get; set; }
    }

    public static class HelpersTools
    {
        public static List<ErrorCode> GetErrorCode(ErrorId id, string message)
        {
            return new List<ErrorCode> { new ErrorCode { Id = id, Message = message } };
        }

        public static List<ErrorCode> GetErrorCode(ErrorId id, List<string> messages)
        {
            return messages.Select(m => new ErrorCode { Id = id, Message = m }).ToList();
        }
    }

    /// <summary>
    /// ValidationResult: what is wrong with a request; nothing when it is OK.
    /// </summary>
    public class ValidationResult
    {
        public List<string> Messages { get; } = new List<string>();

        public bool IsOk
        {
            get { return Messages.Count == 0; }
        }

        internal ValidationResult Require(bool ok, string message)
        {
            if (!ok)
                Messages.Add(message);
            return this;
        }
    }

    /// <summary>
    /// OperationResult: the answer of a service operation, written as JSON.
    /// </summary>
    public class OperationResult
    {
        public bool Result { get; set; }
        public List<ErrorCode> ErrorCodes { get; set; }

        public override string ToString()
        {
            return VNString.JSON_Serialize(this);
        }
    }

    public class OperationResult<T> : OperationResult
    {
        public T Data { get; set; }
    }
}

namespace Entities.Request
{
    /// <summary>
    /// FindIdRequest: the records of a project at a location (LocationID, the record's Location), for a user.
    /// </summary>
    public class FindIdRequest
    {
        public string UserName { get; set; }
        public string ProjectName { get; set; }
        public int LocationID { get; set; }

        public ValidationResult Validate()
        {
            return new ValidationResult().Require(!string.IsNullOrEmpty(UserName), "UserName is required")
                .Require(!string.IsNullOrEmpty(ProjectName), "ProjectName is required")
                .Require(LocationID > 0, "LocationID is required");
        }
    }
}

namespace Entities.Response
{
    public class FindIdResponse
    {
        public List<int> IdCollection { get; set; } = new List<int>();
    }
}

namespace Entities
{
    /// <summary>
    /// RecordFieldsRequest: values of fields of a record of a project, for a user. fieldValues is a record string
    /// "fieldID=value;fieldID=value", the values URL encoded.
    /// </summary>
    public class RecordFieldsRequest
    {
        public string UserName { get; set; }
        public string ProjectName { get; set; }
        public int RecordId { get; set; }
        public string fieldValues { get; set; }

        public ValidationResult Validate()
        {
            return new ValidationResult().Require(!string.IsNullOrEmpty(UserName), "UserName is required")
                .Require(!string.IsNullOrEmpty(ProjectName), "ProjectName is required")
                .Require(RecordId > 0, "RecordId is required");
        }
    }
}
