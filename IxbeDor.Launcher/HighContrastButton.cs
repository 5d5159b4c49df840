/*
 * Button that uses default drawing while enabled, but when disabled paints its own flat
 * background, border and text in fixed colors.
 */
namespace IxbeDor.Launcher;

internal sealed class HighContrastButton : Button
{
	protected override void OnEnabledChanged(EventArgs eventArgs)
	{
		base.OnEnabledChanged(eventArgs);
		// Repaint right away so the switch between default and custom drawing shows.
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs eventArgs)
	{
		if (Enabled)
		{
			base.OnPaint(eventArgs);
			return;
		}
		eventArgs.Graphics.Clear(BackColor);
		ControlPaint.DrawBorder(eventArgs.Graphics, ClientRectangle, Color.FromArgb(91, 137, 160), ButtonBorderStyle.Solid);
		// The text area is inset 6 pixels at each side and 3 at the top and bottom, and overlong
		// text ends in an ellipsis.
		Rectangle bounds = Rectangle.Inflate(ClientRectangle, -6, -3);
		TextRenderer.DrawText(eventArgs.Graphics, Text, Font, bounds, Color.FromArgb(205, 222, 232), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
	}
}
