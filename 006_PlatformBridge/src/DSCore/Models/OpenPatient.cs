/*
 * Defines the openPatient request and its SimpleDate birth date. Both are immutable and filled
 * through their JSON constructors. IsValid checks a request after it is parsed: a non-empty
 * software GUID, a case GUID that is absent or parseable, and a patient identified either by id or
 * by full name with a real date. The response is empty.
 */
using Newtonsoft.Json;
using System;

namespace PlatformBridge.DSCore.Models
{
    public class OpenPatientRequest
    {
        [JsonProperty(PropertyName = "software_GUID", Required = Required.Always)]
        public string SoftwareGuid { get; }

        [JsonProperty(PropertyName = "first_name")]
        public string FirstName { get; }

        [JsonProperty(PropertyName = "last_name")]
        public string LastName { get; }

        [JsonProperty(PropertyName = "patient_id")]
        public string PatientId { get; }

        [JsonProperty(PropertyName = "date_of_birth")]
        public SimpleDate DateOfBirth { get; }

        [JsonProperty(PropertyName = "dentist")]
        public string Dentist { get; }

        [JsonProperty(PropertyName = "case_GUID")]
        public string CaseGuid { get; }

        /// <summary>
        /// The properties are get-only, so Newtonsoft can set them only through this constructor.
        /// It matches the JSON names on the parameters, and software_GUID is marked required there
        /// too.
        /// </summary>
        [JsonConstructor]
        public OpenPatientRequest(
            [JsonProperty(PropertyName = "software_GUID", Required = Required.Always)] string softwareGuid,
            [JsonProperty(PropertyName = "first_name")] string firstName,
            [JsonProperty(PropertyName = "last_name")] string lastName,
            [JsonProperty(PropertyName = "patient_id")] string patientId,
            [JsonProperty(PropertyName = "date_of_birth")] SimpleDate dateOfBirth,
            [JsonProperty(PropertyName = "dentist")] string dentist,
            [JsonProperty(PropertyName = "case_GUID")] string caseGuid)
        {
            SoftwareGuid = softwareGuid;
            FirstName = firstName;
            LastName = lastName;
            PatientId = patientId;
            DateOfBirth = dateOfBirth;
            Dentist = dentist;
            CaseGuid = caseGuid;
        }

        /// <summary>
        /// For example, a request with no patient_id, names "A" and "B" and a birth date of
        /// 2021-02-30 fails, because that date does not exist.
        /// </summary>
        public bool IsValid()
        {
            var (guidValid, caseGuidValid) = ValidateGuids();
            return guidValid && caseGuidValid && IsValidPatientInformation();
        }

        private bool IsValidPatientInformation()
        {
            var patientIdValid = !string.IsNullOrEmpty(PatientId);
            // A missing birth date gives null through ?., and null == true is false, so the name
            // branch fails without throwing.
            var patientInfoValid = !string.IsNullOrEmpty(FirstName) && !string.IsNullOrEmpty(LastName) && DateOfBirth?.IsValid() == true;

            return patientIdValid || patientInfoValid;
        }

        /// <summary>
        /// caseGuidValid starts true, so a missing case GUID passes. SoftwareGuid is only checked
        /// for being non-empty, not parsed. For example, case_GUID "abc" yields (true, false).
        /// </summary>
        private (bool guidValid, bool caseGuidValid) ValidateGuids()
        {
            var guidValid = false;
            var caseGuidValid = true;

            if (!string.IsNullOrEmpty(SoftwareGuid))
            {
                guidValid = true;
                if (!string.IsNullOrEmpty(CaseGuid) && !Guid.TryParse(CaseGuid, out _))
                {
                    caseGuidValid = false;
                }
            }
            return (guidValid, caseGuidValid);
        }
    }

    /// <summary>
    /// Holds a year, month and day as given, even when they form no real calendar date.
    /// </summary>
    public class SimpleDate
    {
        /// <summary>
        /// Marks whether Date has been computed. It is needed because a null _date alone cannot
        /// tell "not yet computed" from "invalid date".
        /// </summary>
        private bool _dateCalculated = false;
        private DateTime? _date = null;
        public int Day { get; }
        public int Month { get; }
        public int Year { get; }

        [JsonIgnore]
        public DateTime? Date
        {
            get
            {
                if (!_dateCalculated)
                {
                    // DateTime throws for impossible values such as month 13 or February 30. The
                    // exception is caught, so Date stays null and the failure is cached like a
                    // success.
                    try { _date = new DateTime(Year, Month, Day); }
                    catch (ArgumentOutOfRangeException) { }
                    _dateCalculated = true;
                }
                return _date;
            }
        }

        /// <summary>
        /// Newtonsoft passes 0 for a missing field, and year 0 is out of range, so an incomplete
        /// date is invalid.
        /// </summary>
        [JsonConstructor]
        public SimpleDate(int year, int month, int day)
        {
            Day = day;
            Month = month;
            Year = year;
        }

        public bool IsValid()
        {
            return Date != null;
        }

        public override string ToString()
        {
            // Numbers are not zero-padded: year 2020, month 3, day 7 prints as "2020-3-7".
            return string.Format("{0}-{1}-{2}", Year, Month, Day);
        }
    }

    public class OpenPatientResponse { }
}
