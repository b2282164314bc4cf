/*
 * Log severity levels, numbered so a higher value means more severe.
 */
namespace VelmeRio.Core {
    public enum LogLevel { Debug = 0, Info = 1, Warn = 2, Error = 3 }
}
