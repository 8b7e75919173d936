/*
 * Client values after parsing: the chosen identifier as text and the birth date as DateTime.
 */
using SybeZo.DeskLink.Data;
using System;



namespace SybeZo.DeskLink.Connecters
{
    internal class SidexisConnectorClientData
    {
        public string IdValue;
        public string FirstName;
        public string LastName;
        public DateTime? BirthDate;
        public Gender? Gender;
        public string MainProviderName;
    }
}
