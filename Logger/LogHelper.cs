using System;

namespace Seal.Logger
{
    public enum LogLevel
    {
        Debug,
        Info,
        Notice,
        Error
    }

    public enum LogFacility
    {
        None,
        Modbus
    }

    /// <summary>
    /// The log of the Seal parts: one readable line per item (level, facility, text) on the console.
    /// </summary>
    public class LogHelper
    {
        public static readonly LogHelper Message = new LogHelper();

        /// <summary>
        /// Writes an error item named after the check only when the condition is false; a true
        /// condition writes nothing.
        /// </summary>
        public static void Assert(string name, string message, bool condition)
        {
            if (!condition)
            {
                Message.AddItem(LogLevel.Error, LogFacility.None, string.Format("{0}: {1}", name, message));
            }
        }

        // alert: the item asks for the user's attention (no caller asks for it yet)
        public void AddError(string text, bool alert)
        {
            AddItem(LogLevel.Error, LogFacility.None, text);
        }

        public void AddError(string text)
        {
            AddItem(LogLevel.Error, LogFacility.None, text);
        }

        public void AddDebug(string text)
        {
            AddItem(LogLevel.Debug, LogFacility.None, text);
        }

        public void AddInfo(string text, bool alert)
        {
            AddItem(LogLevel.Info, LogFacility.None, text);
        }

        public void AddInfo(string text)
        {
            AddItem(LogLevel.Info, LogFacility.None, text);
        }

        /// <summary>
        /// Every helper ends here. Level and facility print as their enum names, so an item reads
        /// like "Error Modbus text".
        /// </summary>
        public void AddItem(LogLevel level, LogFacility facility, string text)
        {
            Console.WriteLine(string.Format("{0} {1} {2}", level, facility, text));
        }
    }
}
