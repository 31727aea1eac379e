/*
 * Holds one process-wide logger that passes each message to a single registered callback. Messages
 * added before SetDelegate is called are dropped.
 */
namespace rae2_reader {
    public class ToolLog {
        private static ToolLog toolLog = null;
        private AddOutputWindowDelegate addOutputWindow = null;

        public static ToolLog GetInstance() {
            if (toolLog == null) {
                toolLog = new ToolLog();
            }
            return toolLog;
        }

        public void SetDelegate(AddOutputWindowDelegate newAddOutputWindow) {
            addOutputWindow = newAddOutputWindow;
        }

        /// <summary>
        /// The callback runs on the caller's thread.
        /// </summary>
        public void Add(string message) {
            if (addOutputWindow != null) {
                addOutputWindow(message);
            }
        }
    }
}
