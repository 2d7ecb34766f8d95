/*
 * Declares two signature-only interfaces: one for a form that navigates, invokes scripts, opens,
 * adds and closes browsers, sends messages and opens forms, and one that saves and restores
 * cookies.
 */
using System.Windows.Forms;

namespace quickBooker
{
    public interface BrowserForm
    {
        void Navigate(string path);
        object InvokeScript(string scriptName, params object[] args);
        void NewBrowser(string path, string callback);
        void CloseTopBrowser();
        void AddBrowser(WebBrowser subBrowser);

        void sendMessage(int msgType, string message);
        void openForm(Form form);

    }
    public interface CookieManager
    {
        void saveCookie(string url, string path);
        void restoreCookie();
    }
}
