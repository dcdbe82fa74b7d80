/*
 * Prompts the licence checks show; a null answer from either Ask method means cancelled.
 */
using System.Windows;

namespace VALMEVO.Core
{
    public interface ILicenseUi
    {
        Registration AskToRegister(string why, Registration last);
        string AskForKey(string why);
        void Alert(string message);
    }
}
