using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace animatedgifrecorder
{
	/// <summary>
	/// Opens the product's web pages in the default browser.
	/// </summary>
	public static class OpenWebPage
	{
		/// <summary>
		/// Opens the purchase page. Its address is the BuyURL setting.
		/// </summary>
		public static void Buy()
		{
			string url = AppSettings.BuyURL;
			try
			{
				Process.Start(url);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Не удалось открыть страницу '" + url + "':\r\n" + ex.Message, AppSettings.AppProduct, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
	}
}
