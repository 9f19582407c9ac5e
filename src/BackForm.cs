using System.Drawing;
using System.Windows.Forms;

namespace GARDELIX
{
	/// <summary>
	/// Скрытое вспомогательное окно, через которое выполняется код в UI-потоке.
	/// </summary>
	class BackForm : Form
	{
		public BackForm()
		{
			// Zero opacity and zero size keep the window invisible during the brief Show in Main.
			this.Opacity = 0;
			this.ClientSize = new Size(0, 0);
			this.ShowInTaskbar = false;
			this.Activated += new System.EventHandler(this.BackForm_Activated);
		}

		public void BackForm_Activated(object sender, System.EventArgs e)
		{
			this.Hide();
		}
	}
}
