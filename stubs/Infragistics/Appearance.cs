// Stand-in for the Infragistics Windows Forms controls (Infragistics.Win.Appearance), which no registry serves.
using System.Drawing;

namespace Infragistics.Win
{
	public class Appearance
	{
		public Color BackColor { get; set; }
	}
}
