using System;
using System.IO;

namespace SetupTools
{
    /// <summary>
    /// Writes an exception to the log file "&lt;source&gt;.log" in the temp folder.
    /// </summary>
    public class ExceptionControl
    {
        private Exception exception;
        private string source;

        public ExceptionControl(Exception ex, string source)
        {
            this.exception = ex;
            this.source = source;
        }

        /// <summary>
        /// Appends one dated entry: the source, the message and the inner exception's message.
        /// </summary>
        public void WriteLog()
        {
            string entry = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + source + ": " + exception.Message;
            if (exception.InnerException != null)
                entry += " (" + exception.InnerException.Message + ")";

            File.AppendAllText(Path.Combine(Path.GetTempPath(), source + ".log"), entry + Environment.NewLine);
        }
    }
}
