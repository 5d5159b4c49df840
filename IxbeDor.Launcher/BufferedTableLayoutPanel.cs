/*
 * TableLayoutPanel that paints off-screen and fully repaints on every resize, reducing flicker.
 */
namespace IxbeDor.Launcher;

internal sealed class BufferedTableLayoutPanel : TableLayoutPanel
{
	public BufferedTableLayoutPanel()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, value: true);
		DoubleBuffered = true;
		ResizeRedraw = true;
	}
}
