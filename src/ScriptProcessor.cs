/*
 * Forwards each script call from the browser form to a qbDummyScript built around the same form,
 * passing init, call and send through and returning their results.
 */
using System.Windows.Forms;

namespace quickBooker
{
    public class ScriptProcessor
    {
        private BrowserForm uiForm;
        private qbDummyScript dummyScriptProcessor;

        public ScriptProcessor(BrowserForm form)
        {
            uiForm = form;
            dummyScriptProcessor = new qbDummyScript(form);
        }

        public string init()
        {
            return dummyScriptProcessor.init();
        }

        public object call(object jsObject)
        {
            return dummyScriptProcessor.call(jsObject);
        }

        public string send(string msg)
        {
            return dummyScriptProcessor.send(msg);
        }
    }
}
