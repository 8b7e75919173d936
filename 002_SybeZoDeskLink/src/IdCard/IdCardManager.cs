using System;
using BH.CIO.Smartcard;
using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;

namespace SybeZo.DeskLink
{
    /// <summary>
    /// Reads the inserted ID card through the card SDK. The photo, the largest part of the card,
    /// is read only when full data is asked for.
    /// </summary>
    class IdCardManager
    {
        private readonly bool includeFullData;

        public IdCardManager(bool includeFullData)
        {
            this.includeFullData = includeFullData;
        }

        public IdCardData ReadCard()
        {
            try
            {
                return new IdCardData(new SmartcardReader().ReadCard(includeFullData));
            }
            catch (Exception e)
            {
                throw new IdCardException("Could not read the ID card: " + e.Message, e);
            }
        }
    }
}
