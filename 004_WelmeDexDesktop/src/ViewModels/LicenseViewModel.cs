/*
 * Backs the license screen: it shows whether this machine is activated or in trial, and offers two
 * ways to activate. One is a typed license key. The other is a license request sent to a remote
 * service behind an admin password, then checked later and activated automatically once approved.
 * ApplyResult is where status and license details are updated from any validation result.
 * IsActivated gates both activation commands. Between submitting and checking, a pending request
 * is kept in LicenseRequestStore, and it is cleared only after a successful activation.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using WelmeDex.Desktop.Services;
using WelmeDex.Licensing;
using WelmeDex.Licensing.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class LicenseViewModel : ObservableObject
{
	private const string SellerPasswordSha256 = "5507026FB5A172AAE2B2DD5F009E88B5DD2CDB2E7804477B719F0048021334E1";

	private const string SellerOnlyMessage = "Chỉ người quản trị có thể dùng chức năng này. Vui lòng liên hệ Phone/Zalo: 0900000000";

	private const string DefaultShopName = "Cửa hàng bán lẻ";

	private readonly LicenseManager _licenseManager;

	private readonly LicenseActivationService _licenseActivationService;

	/// <summary>
	/// Holds the pending request's id and secret between SubmitLicenseRequestAsync and
	/// CheckLicenseRequest.
	/// </summary>
	private readonly LicenseRequestStore _licenseRequestStore = new LicenseRequestStore();

	private readonly ShopSettingsStore _shopSettingsStore;

	[ObservableProperty]
	private string _statusText = string.Empty;

	[ObservableProperty]
	private string _message = string.Empty;

	[ObservableProperty]
	private Brush _statusBrush = Brushes.DarkOrange;

	[ObservableProperty]
	private Brush _messageBrush = Brushes.Firebrick;

	[ObservableProperty]
	private string _hardwareId = string.Empty;

	[ObservableProperty]
	private string _licenseKey = string.Empty;

	[ObservableProperty]
	private string _customerName = string.Empty;

	[ObservableProperty]
	private string _phone = string.Empty;

	[ObservableProperty]
	private string _requestCustomerName = string.Empty;

	[ObservableProperty]
	private string _requestPhone = string.Empty;

	[ObservableProperty]
	private string _edition = string.Empty;

	[ObservableProperty]
	private string _issuedAt = string.Empty;

	[ObservableProperty]
	private string _expiresAt = string.Empty;

	/// <summary>
	/// When this changes, CanActivateLicense raises its own change notice and both commands
	/// re-query CanExecute, so their buttons disable as soon as a valid result arrives.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CanActivateLicense))]
	[NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
	[NotifyCanExecuteChangedFor(nameof(CheckLicenseRequestCommand))]
	private bool _isActivated;

	public bool CanActivateLicense => !IsActivated;

	public LicenseViewModel(LicenseManager licenseManager, LicenseActivationService licenseActivationService, ShopSettingsStore shopSettingsStore)
	{
		_licenseManager = licenseManager;
		_licenseActivationService = licenseActivationService;
		_shopSettingsStore = shopSettingsStore;
		LoadRequestCustomerDefaults();
		// Fills HardwareId and the status fields before the view first binds.
		RefreshState();
	}

	[RelayCommand]
	private void RefreshState()
	{
		HardwareId = _licenseManager.HardwareId;
		// ApplyResult also writes Message when the result is invalid and carries no license info.
		ApplyResult(_licenseManager.Refresh());
	}

	[RelayCommand]
	private void CopyHardwareId()
	{
		Clipboard.SetText(HardwareId);
		MessageBrush = Brushes.ForestGreen;
		Message = "Đã copy Hardware ID.";
	}

	[RelayCommand(CanExecute = "CanActivateLicense")]
	private async Task Activate()
	{
		if (string.IsNullOrWhiteSpace(LicenseKey))
		{
			MessageBrush = Brushes.Firebrick;
			Message = "Vui lòng nhập License Key.";
			return;
		}
		// The empty check runs first so a blank field gets its own message instead of the format
		// error.
		if (!LicenseFormat.TryNormalizeLicenseKey(LicenseKey, out var normalized))
		{
			MessageBrush = Brushes.Firebrick;
			Message = "License key không đúng định dạng WelmeDex.";
			return;
		}
		// The normalized form is written back to the field so the user sees the key that is
		// actually sent.
		LicenseKey = normalized;
		LicenseValidationResult licenseValidationResult = await _licenseManager.ActivateAsync(normalized);
		ApplyResult(licenseValidationResult);
		// This runs after ApplyResult, so it overrides any message ApplyResult set.
		MessageBrush = (licenseValidationResult.IsValid ? Brushes.ForestGreen : Brushes.Firebrick);
		Message = licenseValidationResult.Message;
		if (licenseValidationResult.IsValid)
		{
			// The key is cleared only on success, so a rejected key stays in the field for
			// correction.
			LicenseKey = string.Empty;
		}
	}

	/// <summary>
	/// The password comes in as an argument rather than a bound property. An already activated
	/// machine returns before the password is checked.
	/// </summary>
	public async Task SubmitLicenseRequestAsync(string sellerPassword)
	{
		if (!CanActivateLicense)
		{
			MessageBrush = Brushes.ForestGreen;
			Message = "Máy này đã kích hoạt bản quyền.";
			return;
		}
		if (!IsSellerPasswordValid(sellerPassword))
		{
			MessageBrush = Brushes.Firebrick;
			Message = "Chỉ người quản trị có thể dùng chức năng này. Vui lòng liên hệ Phone/Zalo: 0900000000";
			return;
		}
		// Both values are trimmed, and whitespace-only input becomes empty, so it fails the next
		// check.
		string text = NormalizeRequestText(RequestCustomerName);
		string text2 = NormalizeRequestText(RequestPhone);
		if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(text2))
		{
			MessageBrush = Brushes.Firebrick;
			Message = "Vui lòng nhập tên khách hàng/cửa hàng và số điện thoại trước khi gửi yêu cầu cấp bản quyền.";
			return;
		}
		var storeSettings = _shopSettingsStore.Load();
		// The one entered name fills both CustomerName and StoreName, and the address comes from
		// saved shop settings. A missing assembly version becomes an empty string.
		LicenseRequestSubmitPayload payload = new LicenseRequestSubmitPayload
		{
			ProductType = "Retail",
			HardwareId = HardwareId,
			CustomerName = text,
			StoreName = text,
			Phone = text2,
			Address = NormalizeRequestText(storeSettings.ShopAddress),
			ContactName = Environment.UserName,
			DeviceName = Environment.MachineName,
			AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty,
			Note = "Retail gửi yêu cầu cấp bản quyền tự động."
		};
		MessageBrush = Brushes.DarkOrange;
		Message = "Đang gửi yêu cầu cấp bản quyền...";
		LicenseRequestSubmitResult licenseRequestSubmitResult = await _licenseActivationService.SubmitLicenseRequestAsync(payload);
		// Transport success is not enough: a null Request also counts as failure. The generic
		// message is used only when the service gave no error text.
		if (!licenseRequestSubmitResult.IsTransportSuccess || licenseRequestSubmitResult.Request == null)
		{
			MessageBrush = Brushes.Firebrick;
			Message = (string.IsNullOrWhiteSpace(licenseRequestSubmitResult.Error) ? "Gửi yêu cầu cấp bản quyền thất bại." : licenseRequestSubmitResult.Error);
			return;
		}
		// CheckLicenseRequest needs both RequestId and RequestSecret and treats a record lacking
		// either as no pending request.
		_licenseRequestStore.Save(new PendingLicenseRequest
		{
			RequestId = licenseRequestSubmitResult.Request.RequestId,
			RequestSecret = licenseRequestSubmitResult.RequestSecret,
			ProductType = licenseRequestSubmitResult.Request.ProductType,
			CreatedAt = DateTimeOffset.Now
		});
		MessageBrush = Brushes.ForestGreen;
		Message = "Đã gửi yêu cầu cấp bản quyền. Mã yêu cầu: " + licenseRequestSubmitResult.Request.RequestId + ". Sau khi admin duyệt, bấm KIỂM TRA / KÍCH HOẠT.";
	}

	[RelayCommand(CanExecute = "CanActivateLicense")]
	private async Task CheckLicenseRequest()
	{
		PendingLicenseRequest pending = _licenseRequestStore.Load();
		// A missing store record, id or secret all lead to the same "no pending request" message.
		if (pending == null || string.IsNullOrWhiteSpace(pending.RequestId) || string.IsNullOrWhiteSpace(pending.RequestSecret))
		{
			MessageBrush = Brushes.Firebrick;
			Message = "Chưa có yêu cầu cấp bản quyền đang chờ duyệt trên máy này.";
			return;
		}
		MessageBrush = Brushes.DarkOrange;
		Message = "Đang kiểm tra yêu cầu cấp bản quyền...";
		LicenseRequestStatusResult status = await _licenseActivationService.GetLicenseRequestStatusAsync(pending.RequestId, pending.RequestSecret);
		if (!status.IsTransportSuccess || status.Request == null)
		{
			MessageBrush = Brushes.Firebrick;
			Message = (string.IsNullOrWhiteSpace(status.Error) ? "Kiểm tra yêu cầu cấp bản quyền thất bại." : status.Error);
			return;
		}
		// Status matching ignores case. Any status other than Rejected or Approved is reported as
		// still waiting.
		if (status.Request.Status.Equals("Rejected", StringComparison.OrdinalIgnoreCase))
		{
			MessageBrush = Brushes.Firebrick;
			Message = (string.IsNullOrWhiteSpace(status.Request.RejectionReason) ? "Yêu cầu cấp bản quyền đã bị từ chối." : ("Yêu cầu cấp bản quyền đã bị từ chối: " + status.Request.RejectionReason));
			return;
		}
		if (!status.Request.Status.Equals("Approved", StringComparison.OrdinalIgnoreCase))
		{
			MessageBrush = Brushes.DarkOrange;
			Message = "Yêu cầu đang chờ duyệt. Mã yêu cầu: " + pending.RequestId + ".";
			return;
		}
		// An approved request can come back without a license, which is handled here instead of
		// trying to activate an empty key.
		string text = status.License?.LicenseKey ?? string.Empty;
		if (string.IsNullOrWhiteSpace(text))
		{
			MessageBrush = Brushes.Firebrick;
			Message = "Yêu cầu đã duyệt nhưng Worker chưa trả License Key. Vui lòng kiểm tra lại KeyGen.";
			return;
		}
		LicenseKey = text;
		LicenseValidationResult licenseValidationResult = await _licenseManager.ActivateAsync(text);
		ApplyResult(licenseValidationResult);
		MessageBrush = (licenseValidationResult.IsValid ? Brushes.ForestGreen : Brushes.Firebrick);
		// On success a fixed confirmation replaces the manager's own message.
		Message = (licenseValidationResult.IsValid ? "Đã kích hoạt bản quyền thành công." : licenseValidationResult.Message);
		if (licenseValidationResult.IsValid)
		{
			LicenseKey = string.Empty;
			// The pending record is removed only after successful activation, so a failed attempt
			// can be retried with the same request.
			_licenseRequestStore.Clear();
		}
	}

	/// <summary>
	/// An invalid result sets the trial status text and orange brush. A result without Info blanks
	/// all license detail fields, and it writes Message only when invalid, so a valid result never
	/// replaces the current message.
	/// </summary>
	private void ApplyResult(LicenseValidationResult result)
	{
		IsActivated = result.IsValid;
		StatusText = (result.IsValid ? "ĐÃ KÍCH HOẠT" : "ĐANG DÙNG THỬ");
		StatusBrush = (result.IsValid ? Brushes.ForestGreen : Brushes.DarkOrange);
		if (result.Info == null)
		{
			CustomerName = string.Empty;
			Phone = string.Empty;
			Edition = string.Empty;
			IssuedAt = string.Empty;
			ExpiresAt = string.Empty;
			if (!result.IsValid)
			{
				MessageBrush = Brushes.Firebrick;
				Message = result.Message;
			}
			return;
		}
		CustomerName = result.Info.CustomerName;
		Phone = result.Info.Phone;
		Edition = result.Info.Edition;
		// Times are converted to local time and shown as day/month/year with a 24-hour clock. A
		// null ExpiresAt is shown as a permanent license.
		IssuedAt = result.Info.IssuedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
		ExpiresAt = result.Info.ExpiresAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Vĩnh viễn";
	}

	private void LoadRequestCustomerDefaults()
	{
		var settings = _shopSettingsStore.Load();
		string text = NormalizeRequestText(settings.ShopName);
		// A saved shop name equal to the default name, ignoring case, counts as not set, so the
		// request name field starts empty.
		RequestCustomerName = (string.Equals(text, "Cửa hàng bán lẻ", StringComparison.OrdinalIgnoreCase) ? string.Empty : text);
		RequestPhone = NormalizeRequestText(settings.ShopPhone);
	}

	/// <summary>
	/// Null or whitespace gives an empty string and other input is trimmed, for example "  Shop A "
	/// becomes "Shop A".
	/// </summary>
	private static string NormalizeRequestText(string value)
	{
		if (!string.IsNullOrWhiteSpace(value))
		{
			return value.Trim();
		}
		return string.Empty;
	}

	private static bool IsSellerPasswordValid(string password)
	{
		if (string.IsNullOrEmpty(password))
		{
			return false;
		}
		// The password's UTF-8 bytes are hashed with SHA-256 and compared to the stored digest in
		// fixed time. Null or empty input returns false before any hashing.
		return CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(password)), Convert.FromHexString("5507026FB5A172AAE2B2DD5F009E88B5DD2CDB2E7804477B719F0048021334E1"));
	}
}
