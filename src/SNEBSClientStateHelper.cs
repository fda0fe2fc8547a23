using System;
using Alvotor.Utilities.Extensions;
namespace EltaTo.SNEBS
{

    /// <summary>
    /// Converts between SNEBSClientState and its string or integer forms, falling back to Stopped
    /// for anything unrecognised.
    /// </summary>
    public static class SNEBSClientStateHelper
    {
        /// <summary>
        ///  Parses an SNEBSClientState string and returns a SNEBSClientState. The method defaults to SNEBSClientState.Stopped if it fails to parse. The method is case-insensitive.
        /// </summary>
        public static SNEBSClientState Parse(string state)
        {
            // A null, empty or unknown name yields Stopped rather than throwing.
            return state.TryParse(SNEBSClientState.Stopped, true);
        }

        /// <summary>
        ///  Parses an SNEBSClientState integer and returns a SNEBSClientState. The method defaults to SNEBSClientState.Stopped if it fails to parse. 
        /// </summary>
        public static SNEBSClientState Parse(int state)
        {
            // Casting an undefined integer to an enum would succeed silently, so it is checked
            // first.
            if (Enum.IsDefined(typeof(SNEBSClientState), state))
            {
                return (SNEBSClientState)state;
            }
            else
            {
                return SNEBSClientState.Stopped;
            }
        }

        /// <summary>
        /// Returns the integer representation of the value.
        /// </summary>
        public static int ToInteger(SNEBSClientState state)
        {
            return (int)state;
        }

        /// <summary>
        /// Returns the string representation of the value.
        /// </summary>
        public static string ToString(SNEBSClientState state)
        {
            // Returns null for a value that is not a named member of the enum.
            return Enum.GetName(typeof(SNEBSClientState), state);
        }
    }
}
