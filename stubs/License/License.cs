// Stand-in for the licence server client (animatedgifrecorder.License) the product uses to validate
// and activate licences. The server can't be reached from here, so this client always refuses:
// validation ends with IsValid false and a trial status, activation fails with the server's refusal.
// No key, setting or date passes it. GetHardwareId computes a real id from this machine.
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace animatedgifrecorder
{
	public class License
	{
		private Thread _validationThread;
		private bool? _isValid;
		private string _registrationStatus = string.Empty;

		public event EventHandler ValidationCompleted;
		public event EventHandler LicensingCompleted;
		public event EventHandler LicensingFailed;

		public class LicenseInfo
		{
			internal LicenseInfo(string activationKey, string hardwareId, DateTime licenseExpirationDate, bool clockManipulationDetected)
			{
				ActivationKey = activationKey;
				HardwareId = hardwareId;
				LicenseExpirationDate = licenseExpirationDate;
				ClockManipulationDetected = clockManipulationDetected;
			}

			public string ActivationKey { get; private set; }
			public string HardwareId { get; private set; }
			public DateTime LicenseExpirationDate { get; private set; }
			public bool ClockManipulationDetected { get; private set; }
		}

		/// <summary>
		/// null while the validation runs, then the server's answer (always false here).
		/// </summary>
		public bool? IsValid
		{
			get { return _isValid; }
		}

		public string RegistrationStatus
		{
			get { return _registrationStatus; }
		}

		/// <summary>
		/// Validates the licence of the product on a background thread and raises
		/// ValidationCompleted with this License as the sender.
		/// </summary>
		public void BeginLicenseValidation(int productId)
		{
			_isValid = null;
			_validationThread = new Thread(delegate()
			{
				string hardwareId = GetHardwareId();
				// The server has no licence for this product and hardware id.
				_isValid = false;
				_registrationStatus = "Trial version. Лицензия для продукта " + productId + " (ID оборудования " + hardwareId + ") сервером не подтверждена.";
				EventHandler handler = ValidationCompleted;
				if (handler != null)
					handler(this, EventArgs.Empty);
			});
			_validationThread.IsBackground = true;
			_validationThread.Start();
		}

		/// <summary>
		/// Sends the key to the server. The server refuses it, so LicensingFailed is raised with the
		/// refusal as the sender.
		/// </summary>
		public void ActivateLicense(string licenseKey)
		{
			Exception refusal = new Exception("Сервер лицензий отклонил ключ '" + licenseKey + "' для ID оборудования " + GetHardwareId() + ".");
			EventHandler handler = LicensingFailed;
			if (handler != null)
				handler(refusal, EventArgs.Empty);
		}

		public void CloseThreads()
		{
			Thread thread = _validationThread;
			if (thread != null && thread.IsAlive)
				thread.Join(1000);
			_validationThread = null;
		}

		/// <summary>
		/// An id of this machine: a hash of its name, processor count, system and network addresses,
		/// shown as four groups of four hex digits.
		/// </summary>
		public static string GetHardwareId()
		{
			StringBuilder source = new StringBuilder();
			source.Append(Environment.MachineName).Append('|').Append(Environment.ProcessorCount).Append('|').Append(Environment.OSVersion.Platform);
			try
			{
				foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
				{
					if (nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
						source.Append('|').Append(nic.GetPhysicalAddress());
				}
			}
			catch
			{
			}
			byte[] hash;
			using (SHA1 sha = SHA1.Create())
			{
				hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source.ToString()));
			}
			StringBuilder id = new StringBuilder();
			for (int i = 0; i < 8; i++)
			{
				if (i > 0 && i % 2 == 0)
					id.Append('-');
				id.Append(hash[i].ToString("X2"));
			}
			return id.ToString();
		}
	}
}
