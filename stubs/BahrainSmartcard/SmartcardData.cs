// Stand-in for the Bahrain eID card SDK (BH.CIO.Smartcard), a bought vendor library with a card
// reader behind it. It holds only the members that DeskLink reads.
using System.Collections.Generic;

namespace BH.CIO.Smartcard.Data
{
    public class SmartcardData
    {
        public string CardCountry { get; set; }
        public string IdNumber { get; set; }
        /// <summary>dd/MM/yyyy</summary>
        public string BirthDate { get; set; }
        public string EmploymentNameEnglish { get; set; }
        public Dictionary<string, string> MiscellaneousTextData { get; set; } = new Dictionary<string, string>();
        public byte[] Photo { get; set; }
        public string EnglishFullName { get; set; }
        public string EnglishFirstName { get; set; }
        public string EnglishMiddleName2 { get; set; }
        public string EnglishLastName { get; set; }
        public string Gender { get; set; }
        public string AddressEnglish { get; set; }
        public string NationalityCode { get; set; }
        public string BuildingNo { get; set; }
        public string RoadNo { get; set; }
        public string BlockNameEnglish { get; set; }
        public string BlockNo { get; set; }
    }
}
