/*
 * Navigates to a page and then deletes the journal entry for the page navigated away from, so Back
 * cannot return to it.
 */
namespace RalvaDex.Extensions
{
    using System.Windows.Navigation;

    public static class NavigationExtensions
    {
        public static void NavigateWithoutTrace(this NavigationService navService, object page)
        {
            // Declared as null first so the lambda can refer to itself and unsubscribe, which
            // makes the handler run for one navigation only.
            NavigatedEventHandler handler = null;
            handler = (sender, args) =>
            {
                // remove the journalEntry immediately after navigation has finished
                navService.RemoveBackEntry();
                navService.Navigated -= handler;
            };
            navService.Navigated += handler;

            navService.Navigate(page);
        }
    }
}
