/*
 * Nested property classes describe student, staff and school records. A container object holds a
 * list object, the list holds the detail items, and each detail holds smaller objects for name,
 * address, phone and similar groups. The lowercase snake_case property names carry no attributes,
 * so JSON keys with the same spelling bind to them under Newtonsoft.Json's default name matching.
 * Every leaf is a string, so dates, grades and years stay unparsed text. Any key or object missing
 * from the input is left null for the caller to check. The types hold only data, and some of them
 * are shared across record kinds.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Net.Http;
using MqUtilsNET;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using RecordImporter.ImportSource;
using MqCenCore;
using CyneZo;
using static CyneZo.VNDataStore;

namespace RecordImporter.Entities
{
    /// <summary>
    /// The outer class only groups the nested types and has no members of its own. Because it has
    /// no access modifier, it is internal to the assembly, so the public nested types are reachable
    /// only from inside it.
    /// </summary>
    class PowerSchool
    {
        //For Student
        public class PowerSchoolStudentContainer  
        {
            /// <summary>
            /// The student array sits two objects deep, under students and then student, so both
            /// levels must be present before any detail can be reached.
            /// </summary>
            public PowerSchoolStudentList students { get; set; }
        }

        public class PowerSchoolStudentList
        {
            /// <summary>
            /// This is null when the key is absent, so check it before enumerating.
            /// </summary>
            public List<PowerSchoolStudentDetail> student { get; set; }
        }

        public class PowerSchoolStudentDetail
        {
            public string id { get; set; }
            public string local_id { get; set; }
            public string state_province_id { get; set; }
            public string student_username { get; set; }
            /// <summary>
            /// PowerSchoolName is shared with staff details, so a change to it affects both record
            /// kinds.
            /// </summary>
            public PowerSchoolName name { get; set; }
            public PowerSchoolDemographic demographics { get; set; }
            public PowerSchoolEnrollment school_enrollment { get; set; }
            public PowerSchoolScheduleSetup schedule_setup { get; set; }
            /// <summary>
            /// This is a single object wrapping a physical address, not a list. School details
            /// reuse the same PowerSchoolAddress type.
            /// </summary>
            public PowerSchoolAddress addresses { get; set; }
            /// <summary>
            /// School details reuse PowerSchoolPhone as well.
            /// </summary>
            public PowerSchoolPhone phones { get; set; }
            public PowerSchoolContactInfo contact_info { get; set; }
            public PowerSchoolContact contact { get; set; }
        }

        public class PowerSchoolName
        {
            public string first_name { get; set; }
            public string middle_name { get; set; }
            public string last_name { get; set; }
        }

        public class PowerSchoolDemographic
        {
            public string birth_date { get; set; }
            public string district_entry_date { get; set; }
            public string gender { get; set; }
            public string projected_graduation_year { get; set; }
        }

        public class PowerSchoolEnrollment
        {
            public string enroll_status { get; set; }
            public string enroll_status_description { get; set; }
            public string enroll_status_code { get; set; }
            public string grade_level { get; set; }
            public string entry_date { get; set; }
            public string exit_date { get; set; }
            public string school_number { get; set; }
            public string school_id { get; set; }
            public string entry_code { get; set; }
            public string entry_comment { get; set; }
            /// <summary>
            /// This is the only nested object inside enrollment, and it is null when absent.
            /// </summary>
            public PowerSchoolFullTimeEquivalency full_time_equivalency { get; set; }
        }
        public class PowerSchoolScheduleSetup
        {
            public string home_room { get; set; }
            public string next_school { get; set; }
            public string sched_next_year_grade { get; set; }
        }

        public class PowerSchoolFullTimeEquivalency
        {
            public string fteid { get; set; }
            public string name { get; set; }
        }

        public class PowerSchoolContactInfo
        {
            public string email { get; set; }
        }
        public class PowerSchoolContact
        {
            public string emergency_contact_name1 { get; set; }
            public string emergency_phone1 { get; set; }
            public string mother { get; set; }
            public string father { get; set; }
            public string doctor_name { get; set; }
            public string doctor_phone { get; set; }
        }
        public class PowerSchoolAddress
        {
            public PowerSchoolPhysicalAddress physical { get; set; }
        }
        /// <summary>
        /// It has the same four fields as PowerSchoolHomeAddress, but the two types are distinct
        /// and cannot be used in place of each other.
        /// </summary>
        public class PowerSchoolPhysicalAddress
        {
            public string street { get; set; }
            public string city { get; set; }
            public string state_province { get; set; }
            public string postal_code { get; set; }
        }
        public class PowerSchoolPhone
        {
            /// <summary>
            /// Main and fax are each an object that wraps one number string, so reading a number
            /// takes two null checks.
            /// </summary>
            public PowerSchoolPhoneMain main { get; set; }
            public PowerSchoolPhoneFax fax { get; set; }
        }
        public class PowerSchoolPhoneMain
        {
            public string number { get; set; }
        }
        public class PowerSchoolPhoneFax
        {
            public string number { get; set; }
        }

        //Staff

        public class PowerSchoolStaffContainer
        {
            /// <summary>
            /// Staff records use the same container, list and detail nesting, under staffs and then
            /// staff.
            /// </summary>
            public PowerSchoolStaffList staffs { get; set; }
        }

        public class PowerSchoolStaffList
        {
            public List<PowerSchoolStaffDetail> staff { get; set; }
        }

        public class PowerSchoolStaffDetail
        {
            public string id { get; set; }
            public string local_id { get; set; }
            /// <summary>
            /// The admin and teacher usernames are separate strings, and either one may be null.
            /// </summary>
            public string admin_username { get; set; }
            public string teacher_username { get; set; }
            public PowerSchoolName name { get; set; }
            public PowerSchoolStaffAddress addresses { get; set; }
            public PowerSchoolStaffEmail emails { get; set; }
            public PowerSchoolStaffPhone phones { get; set; }
        }

        public class PowerSchoolStaffEmail
        {
            public string work_email { get; set; }
        }
         /// <summary>
         /// Staff addresses nest under home, whereas students use physical.
         /// </summary>
         public class PowerSchoolStaffAddress
        {
            public PowerSchoolHomeAddress home { get; set; }
        }
        public class PowerSchoolHomeAddress
        {
            public string street { get; set; }
            public string city { get; set; }
            public string state_province { get; set; }
            public string postal_code { get; set; }
        }
        public class PowerSchoolStaffPhone
        {
            public string home_phone { get; set; }
        }
        //School
        public class PowerSchoolSchoolContainer
        {
            /// <summary>
            /// Schools follow the same nesting, under schools and then school.
            /// </summary>
            public PowerSchoolSchoolList schools { get; set; }
        }

        public class PowerSchoolSchoolList
        {
            public List<PowerSchoolSchoolDetail> school { get; set; }
        }

        public class PowerSchoolSchoolDetail
        {
            public string id { get; set; }
            public string name { get; set; }
            public string school_number { get; set; }
            public string state_province_id { get; set; }
            /// <summary>
            /// The grade bounds are strings, so any numeric comparison needs parsing first.
            /// </summary>
            public string low_grade { get; set; }
            public string high_grade { get; set; }
            public PowerSchoolAddress addresses { get; set; }
            public PowerSchoolPhone phones { get; set; }
        }
    }
}
