// The example's mouse on the UI: click, type, choose, hover, drag, and the open UI as text.
namespace Example
{
    internal static class Ui
    {
        /// <summary>Runs a UI input line; false when the line is not one.</summary>
        internal static bool Handle(string line)
        {
            return false;
        }

        /// <summary>The open UI: labels, buttons, toggles, fields, list rows.</summary>
        internal static string Describe()
        {
            return string.Empty;
        }
    }
}
