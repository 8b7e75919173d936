/*
 * Integer codes for fingerprint template formats, such as the FormatType argument of the
 * conversion methods.
 */
namespace RalreLia.AE.Biometrics
{
	/// <summary>
	/// FTP_TemplateType
	/// </summary>
    public class FTP_TemplateType
    {
       public static int ISO_19794 = 0;
       public static int DINV_66400 = 1;
    }
}
