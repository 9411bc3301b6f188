/*
 * Holds one log line's time text, message and brush, gray by default.
 */
using System.Windows.Media;

namespace CydeNex.Views;

public class LogEntry
{
    public string Time { get; set; } = "";
    public string Message { get; set; } = "";
    public Brush Color { get; set; } = System.Windows.Media.Brushes.Gray;
}
