/*
 * Turns the data read from an ID smartcard into a flat object for JSON, with snake_case names. The
 * constructor copies or derives each value. A card whose CardCountry is "BAH" is read first from
 * MiscellaneousTextData, and it falls back to the card's own fields when those entries are blank.
 * The helpers share smartcardData and isBahraini, and some of them read properties that earlier
 * helpers set. For that reason the order of calls in the constructor matters. Private fields carry
 * no JsonProperty and are left out of the JSON.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using BH.CIO.Smartcard.Data;
using SybeZo.DeskLink.Support;
using Newtonsoft.Json;

namespace SybeZo.DeskLink.Data
{
    internal class IdCardData
    {
        [JsonProperty("employer")]
        public string Employer;
        /// <summary>
        /// Kept after construction so the Set and Get helpers can read it. It stays null when the
        /// constructor got null.
        /// </summary>
        private SmartcardData smartcardData;
        /// <summary>
        /// Must be set before any helper runs, because each of them branches on it.
        /// </summary>
        private bool isBahraini = false;

        [JsonProperty("national_identity_number")]
        public string IdNumber { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("full_name")]
        public string FullName { get; set; }

        [JsonProperty("first_name")]
        public string FirstName { get; set; }

        [JsonProperty("middle_name")]
        public string MiddleName { get; set; }

        [JsonProperty("last_name")]
        public string LastName { get; set; }

        /// <summary>
        /// Computed on every read and serialized as full_name_title. When FullName is null, the
        /// result is just "Mr. " or "Mrs. ".
        /// </summary>
        [JsonProperty("full_name_title")]
        public string FullNameWithTitle { get { return Title + " " + FullName; } }

        [JsonProperty("gender")]
        public Gender Gender { get; set; }

        /// <summary>
        /// Stays null when the card's date cannot be read in the dd/MM/yyyy form.
        /// </summary>
        [JsonProperty("birth_date")]
        [JsonConverter(typeof(DateOnlyIsoConverter))]
        public DateTime? DateOfBirth { get; set; }

        [JsonProperty("phone")]
        public string ContactNumber { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("country_code")]
        public string Country { get; set; }

        [JsonProperty("photo")]
        public byte[] Photo { get; set; }

        /// <summary>
        /// With a null card, the constructor returns at once, leaving every property at its
        /// default.
        /// </summary>
        public IdCardData(SmartcardData smartcardData)
        {
            if (smartcardData == null) return;

            this.smartcardData = smartcardData;

            isBahraini = smartcardData.CardCountry == "BAH";

            IdNumber = smartcardData.IdNumber;
            // SetGender must run before Title is set, and SetFullName must run before SetFirstName
            // and SetLastName, because those two split FullName when no better source exists.
            SetGender();
            SetFullName();
            // Every gender other than Male gets "Mrs.".
            Title = Gender == Gender.Male ? "Mr." : "Mrs.";
            SetFirstName();
            SetLastName();
            SetMiddleName();

            try
            {
                // A null or wrongly formatted date throws inside the try, and the catch turns it
                // into null. For example, "07/03/1980" gives 7 March 1980.
                DateOfBirth = DateTime.ParseExact(smartcardData.BirthDate, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                DateOfBirth = null;
            }

            Employer = smartcardData.EmploymentNameEnglish;
            string phone;
            // When a key is missing, TryGetValue leaves the value null, so the contact number or
            // email simply stays null.
            smartcardData.MiscellaneousTextData.TryGetValue("ContactNo", out phone);
            ContactNumber = phone;
            string email;
            smartcardData.MiscellaneousTextData.TryGetValue("Email", out email);
            Email = email;
            SetAddress();
            SetCountry();
            // Photo stays null when the card has no photo or an empty one. Otherwise it gets a new
            // array from ToArray.
            if (smartcardData.Photo != null && smartcardData.Photo.Length > 0) Photo = smartcardData.Photo.ToArray();
        }

        /// <summary>
        /// A blank composed name falls back to EnglishFullName.
        /// </summary>
        private void SetFullName()
        {
            if (isBahraini)
            {
                var fullName = GetBahrainiFullName();
                if (!string.IsNullOrWhiteSpace(fullName))
                {
                    FullName = fullName;
                    return;
                }
            }

            FullName = smartcardData.EnglishFullName;
        }

        /// <summary>
        /// Sources are tried in order: the misc entry for this card, then EnglishFirstName, then
        /// the first word of FullName. For "Ann Marie Lee", that word is "Ann".
        /// </summary>
        private void SetFirstName()
        {
            if (isBahraini)
            {
                smartcardData.MiscellaneousTextData.TryGetValue("FirstNameEnglish", out string name);
                FirstName = name ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(FirstName))
                {
                    return;
                }
            }    

            if (!string.IsNullOrEmpty(smartcardData.EnglishFirstName))
            {
                FirstName = smartcardData.EnglishFirstName;
            }
            else
            {
                try
                {
                    // Split always returns at least one element. The catch only covers a null
                    // FullName, which gives an empty first name.
                    FirstName = FullName.Split(' ')[0];
                }
                catch
                {
                    FirstName = string.Empty;
                }
            }
        }

        private void SetMiddleName()
        {
            if (isBahraini)
            {
                smartcardData.MiscellaneousTextData.TryGetValue("MiddleName1English", out string name);
                MiddleName = name ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(MiddleName))
                {
                    return;
                }
            }

            // The fallback reads EnglishMiddleName2, and no value is taken from FullName.
            MiddleName = smartcardData.EnglishMiddleName2 ?? string.Empty;
        }

        /// <summary>
        /// Sources are tried in order: the misc entry, then EnglishLastName, then the last word of
        /// FullName. "Ann Marie Lee" gives "Lee", while a single word such as "Ann" gives "", so it
        /// is not repeated as both first and last name.
        /// </summary>
        private void SetLastName()
        {
            if (isBahraini)
            {
                smartcardData.MiscellaneousTextData.TryGetValue("LastNameEnglish", out string name);
                LastName = name ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(LastName))
                {
                    return;
                }
            }

            if (!string.IsNullOrEmpty(smartcardData.EnglishLastName))
            {
                LastName = smartcardData.EnglishLastName;
            }
            else
            {
                try
                {
                    var fullNameParts = FullName.Split(' ');
                    LastName = fullNameParts.Length > 1 ? fullNameParts[fullNameParts.Length - 1] : string.Empty;
                }
                catch
                {
                    LastName = string.Empty;
                }
            }
        }

        /// <summary>
        /// A blank misc Gender entry falls back to the card's Gender field.
        /// </summary>
        private void SetGender()
        {
            if (isBahraini)
            {
                var gender = GetBahrainiGender();
                if (gender != null)
                {
                    Gender = (Gender)gender;
                    return;
                }
            }

            // Only "M" maps to Male. Any other value, including null, maps to Female.
            Gender = smartcardData.Gender == "M" ? Gender.Male : Gender.Female;
        }

        private void SetAddress()
        {
            if (isBahraini)
            {
                var address = GetBahrainiAddress();
                if (!string.IsNullOrWhiteSpace(address))
                {
                    Address = address;
                    return;
                }
            }

            Address = smartcardData.AddressEnglish;
        }

        /// <summary>
        /// For this card type, the lookup uses NationalityCode, and an empty result leaves Country
        /// null. Otherwise CardCountry is looked up. If that gives nothing but a nationality code
        /// exists, the raw NationalityCode is stored unchanged.
        /// </summary>
        private void SetCountry()
        {
            string country;
            if (isBahraini)
            {
                country = Support.Country.Get(smartcardData.NationalityCode);
                Country = !string.IsNullOrEmpty(country) ? country : null;
            }
            else
            {
                country = Support.Country.Get(smartcardData.CardCountry);
                if (string.IsNullOrEmpty(country) && !string.IsNullOrEmpty(smartcardData.NationalityCode))
                {
                    Country = smartcardData.NationalityCode;
                }
                else
                {
                    Country = string.IsNullOrEmpty(country) ? null : country;
                }
            }
        }

        /// <summary>
        /// Joins the non-empty first, middle and last entries with single spaces. For example,
        /// "Ali", a missing middle name and "Hasan" give "Ali Hasan". It returns null when all
        /// three are empty, so SetFullName falls back.
        /// </summary>
        private string GetBahrainiFullName()
        {
            if (!isBahraini)
            {
                return null;
            }

            smartcardData.MiscellaneousTextData.TryGetValue("FirstNameEnglish", out string firstName);
            smartcardData.MiscellaneousTextData.TryGetValue("MiddleName1English", out string middleName);
            smartcardData.MiscellaneousTextData.TryGetValue("LastNameEnglish", out string lastName);

            var stringBuilder = new StringBuilder();

            if (!string.IsNullOrEmpty(firstName))
            {
                stringBuilder.Append(firstName);
            }

            if (!string.IsNullOrEmpty(middleName))
            {
                if (!string.IsNullOrEmpty(stringBuilder.ToString()))
                {
                    stringBuilder.Append(" ");
                }

                stringBuilder.Append(middleName);
            }

            if (!string.IsNullOrEmpty(lastName))
            {
                if (!string.IsNullOrEmpty(stringBuilder.ToString()))
                {
                    stringBuilder.Append(" ");
                }

                stringBuilder.Append(lastName);
            }

            var fullName = stringBuilder.ToString();

            return string.IsNullOrEmpty(fullName) ? null : fullName;
        }

        /// <summary>
        /// Returns null for a blank entry, so the caller can fall back. Otherwise "M" gives Male
        /// and any other text gives Female.
        /// </summary>
        private Gender? GetBahrainiGender()
        {
            if (!isBahraini)
            {
                return null;
            }

            smartcardData.MiscellaneousTextData.TryGetValue("Gender", out string genderData);
            
            return string.IsNullOrWhiteSpace(genderData) ? (Gender?)null : genderData == "M" ? Gender.Male : Gender.Female;
        }

        /// <summary>
        /// Each of the four parts comes from MiscellaneousTextData, falling back to the card field
        /// of the same meaning when the entry is blank. The method returns null only when all four
        /// are blank.
        /// </summary>
        private string GetBahrainiAddress()
        {
            if (!isBahraini)
            {
                return null;
            }

            smartcardData.MiscellaneousTextData.TryGetValue("BuildingNo", out string building);
            smartcardData.MiscellaneousTextData.TryGetValue("RoadName", out string road);
            smartcardData.MiscellaneousTextData.TryGetValue("BlockName", out string block);
            smartcardData.MiscellaneousTextData.TryGetValue("BlockNo", out string blockNumber);

            if (string.IsNullOrWhiteSpace(building))
            {
                building = smartcardData.BuildingNo;
            }

            if (string.IsNullOrWhiteSpace(road))
            {
                road = smartcardData.RoadNo;
            }

            if (string.IsNullOrWhiteSpace(block))
            {
                block = smartcardData.BlockNameEnglish;
            }

            if (string.IsNullOrWhiteSpace(blockNumber))
            {
                blockNumber = smartcardData.BlockNo;
            }

            if (string.IsNullOrWhiteSpace(building) && string.IsNullOrWhiteSpace(road) && string.IsNullOrWhiteSpace(block) && string.IsNullOrWhiteSpace(blockNumber))
            {
                return null;
            }
            
            // Parts are appended as "Building: x," and "Road: y,", then the block name, then a
            // space if anything came before, then the block number. For example, 12, 34, "North",
            // 428 give "Building: 12,Road: 34,North 428".
            var addressStringBuilder = new StringBuilder();

            if (!string.IsNullOrEmpty(building))
            {
                addressStringBuilder.Append("Building: " + building + ",");
            }

            if (!string.IsNullOrEmpty(road))
            {
                addressStringBuilder.Append("Road: " + road + ",");
            }

            if (!string.IsNullOrEmpty(block))
            {
                addressStringBuilder.Append(block);
            }

            if (!string.IsNullOrEmpty(addressStringBuilder.ToString())) {
                addressStringBuilder.Append(" ");
            }

            if (!string.IsNullOrEmpty(blockNumber))
            {
                addressStringBuilder.Append(blockNumber);
            }
            
            var address = addressStringBuilder.ToString();

            return string.IsNullOrEmpty(address) ? null : address;
        }
    }
}
