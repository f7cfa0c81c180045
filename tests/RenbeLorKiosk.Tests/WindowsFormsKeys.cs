// RunData's key list is typed with System.Windows.Forms.Keys, which does not exist off Windows.
// This empty enum of the same name lets RunData compile into the Linux test run; no test reads it.
namespace System.Windows.Forms
{
    public enum Keys
    {
    }
}
