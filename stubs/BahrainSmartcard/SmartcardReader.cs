// Stand-in for the Bahrain eID card SDK's reader: the "inserted card" is a JSON file whose path is
// in the environment variable BH_SMARTCARD_FILE, with the members of SmartcardData; "Photo" is a
// file path or base64. No variable or no file means no card.
using System;
using System.IO;
using BH.CIO.Smartcard.Data;
using Newtonsoft.Json.Linq;

namespace BH.CIO.Smartcard
{
    public class SmartcardException : Exception
    {
        public SmartcardException(string message) : base(message)
        {
        }
    }

    public class SmartcardReader
    {
        public const string CardFileVariable = "BH_SMARTCARD_FILE";

        /// <summary>
        /// Reads the card's data files; the photo file is read only when readPhoto is set.
        /// </summary>
        public SmartcardData ReadCard(bool readPhoto)
        {
            var path = Environment.GetEnvironmentVariable(CardFileVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new SmartcardException("No card is present in the reader");
            }

            var card = JObject.Parse(File.ReadAllText(path));
            var photo = (string)card["Photo"];
            card.Remove("Photo");
            var data = card.ToObject<SmartcardData>();
            if (readPhoto && !string.IsNullOrEmpty(photo))
            {
                var photoPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), photo);
                data.Photo = File.Exists(photoPath) ? File.ReadAllBytes(photoPath) : Convert.FromBase64String(photo);
            }

            return data;
        }
    }
}
