// Stand-in for the maker's Norbezo library (not served): its message box, here WPF's own.
using System.Windows;

namespace Norbezo.UiElements
{
    public static class DymMessageBox
    {
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        {
            return MessageBox.Show(text, caption, button);
        }
    }
}
