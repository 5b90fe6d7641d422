/*
 * Shows a form with one Enable button that runs the add-in enabling step and then closes itself.
 */
using System;
using System.Windows.Forms;

namespace EnableTelroRia
{
	public partial class frmEnablePRITENO : Form
	{
		public frmEnablePRITENO()
		{
			InitializeComponent();
		}

		private void btnEnable_Click(object sender, EventArgs e)
		{
			Program.EnablePRITENO();
			Close();
		}
	}
}
