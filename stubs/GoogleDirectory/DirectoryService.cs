// Stand-in for Google's Admin SDK Directory API client (Google.Apis.Admin.Directory.directory_v1): the types and members
// that the web app's G Suite jobs name, declared so that they build. No request reaches the Directory API yet:
// Execute throws NotSupportedException.
using System;
using System.Collections.Generic;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Services;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService
    {
        public DirectoryService(BaseClientService.Initializer initializer)
        {
        }

        public ChromeosdevicesResource Chromeosdevices { get; } = new ChromeosdevicesResource();
        public UsersResource Users { get; } = new UsersResource();
        public CustomersResource Customers { get; } = new CustomersResource();
        public DomainsResource Domains { get; } = new DomainsResource();
    }

    public class DirectoryRequest<T>
    {
        public T Execute()
        {
            throw new NotSupportedException("The Directory API is not reached");
        }
    }

    public class ChromeosdevicesResource
    {
        public class ListRequest : DirectoryRequest<ChromeOsDevices>
        {
            public enum OrderByEnum { SerialNumber }
            public enum ProjectionEnum { FULL }
            public enum SortOrderEnum { ASCENDING }

            public int? MaxResults { get; set; }
            public OrderByEnum? OrderBy { get; set; }
            public ProjectionEnum? Projection { get; set; }
            public SortOrderEnum? SortOrder { get; set; }
            public string PageToken { get; set; }
        }

        public class MoveDevicesToOuRequest : DirectoryRequest<string>
        {
        }

        public class ActionRequest : DirectoryRequest<string>
        {
        }

        public ListRequest List(string customerId)
        {
            return new ListRequest();
        }

        public MoveDevicesToOuRequest MoveDevicesToOu(ChromeOsMoveDevicesToOu body, string customerId, string orgUnitPath)
        {
            return new MoveDevicesToOuRequest();
        }

        public ActionRequest Action(ChromeOsDeviceAction body, string customerId, string resourceId)
        {
            return new ActionRequest();
        }
    }

    public class UsersResource
    {
        public class ListRequest : DirectoryRequest<Users>
        {
            public enum OrderByEnum { Email }
            public enum ProjectionEnum { Full }

            public string Customer { get; set; }
            public int? MaxResults { get; set; }
            public OrderByEnum? OrderBy { get; set; }
            public ProjectionEnum? Projection { get; set; }
        }

        public ListRequest List()
        {
            return new ListRequest();
        }
    }

    public class CustomersResource
    {
        public class GetRequest : DirectoryRequest<Customer>
        {
        }

        public GetRequest Get(string customerKey)
        {
            return new GetRequest();
        }
    }

    public class DomainsResource
    {
        public class ListRequest : DirectoryRequest<Domains2>
        {
        }

        public ListRequest List(string customer)
        {
            return new ListRequest();
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class ChromeOsDevice
    {
        public class RecentUsersData
        {
            public string Email { get; set; }
        }

        public string AnnotatedAssetId { get; set; }
        public string AnnotatedLocation { get; set; }
        public string AnnotatedUser { get; set; }
        public string BootMode { get; set; }
        public string DeviceId { get; set; }
        public string ETag { get; set; }
        public string EthernetMacAddress { get; set; }
        public string FirmwareVersion { get; set; }
        public string Kind { get; set; }
        public string LastEnrollmentTimeRaw { get; set; }
        public DateTime? LastEnrollmentTime { get; set; }
        public string LastSyncRaw { get; set; }
        public DateTime? LastSync { get; set; }
        public string MacAddress { get; set; }
        public string Meid { get; set; }
        public string Model { get; set; }
        public string Notes { get; set; }
        public string OrderNumber { get; set; }
        public string OrgUnitPath { get; set; }
        public string OsVersion { get; set; }
        public string PlatformVersion { get; set; }
        public IList<RecentUsersData> RecentUsers { get; set; }
        public string SerialNumber { get; set; }
        public string Status { get; set; }
        public string SupportEndDateRaw { get; set; }
        public DateTime? SupportEndDate { get; set; }
        public bool? WillAutoRenew { get; set; }
    }

    public class ChromeOsDevices
    {
        public IList<ChromeOsDevice> Chromeosdevices { get; set; }
        public string NextPageToken { get; set; }
    }

    public class ChromeOsMoveDevicesToOu
    {
        public IList<string> DeviceIds { get; set; }
    }

    public class ChromeOsDeviceAction
    {
        public string Action { get; set; }
    }

    public class Customer
    {
        public class PostalAddressData
        {
            public string OrganizationName { get; set; }
        }

        public string CustomerDomain { get; set; }
        public PostalAddressData PostalAddress { get; set; }
    }

    public class Domains
    {
        public string DomainName { get; set; }
    }

    public class Domains2
    {
        public IList<Domains> Domains { get; set; }
    }

    public class User
    {
    }

    public class Users
    {
        public IList<User> UsersValue { get; set; }
    }

    public class MobileDevice
    {
    }
}
