/*
 * Exception for a failed on-card fingerprint match; it carries the remaining try count given at
 * construction, readable through RemainingTry.
 */
using System;

namespace RalreLia.AE.Biometrics.Exceptions
{
    public class OnCardMatchingException : Exception
    {
        private int remainingTry;

        public int RemainingTry
        {
            get { return remainingTry; }
        }

        public OnCardMatchingException(string message, int remainingTry) : base(message)
        {
            this.remainingTry = remainingTry;
        }
    }
}
