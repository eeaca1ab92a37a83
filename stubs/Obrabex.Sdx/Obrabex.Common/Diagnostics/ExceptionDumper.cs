// Stand-in for the maker's Obrabex.Common.Diagnostics.ExceptionDumper: formats an exception and its inner exceptions as text for the log.
using System;
using System.Text;

namespace Obrabex.Common.Diagnostics
{
    public static class ExceptionDumper
    {
        /// <summary>
        /// The title, then type, message and stack of the exception and of each inner exception.
        /// </summary>
        public static string Dump(string title, Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(title))
                sb.AppendLine(title);
            int depth = 0;
            for (Exception e = ex; e != null; e = e.InnerException, depth++)
            {
                if (depth > 0)
                    sb.AppendLine("--- Inner exception " + depth + " ---");
                sb.AppendLine("Type: " + e.GetType().FullName);
                sb.AppendLine("Message: " + e.Message);
                sb.AppendLine("Stack:");
                sb.AppendLine(e.StackTrace ?? "   (no stack trace)");
            }
            if (ex == null)
                sb.AppendLine("(no exception)");
            return sb.ToString();
        }
    }
}
