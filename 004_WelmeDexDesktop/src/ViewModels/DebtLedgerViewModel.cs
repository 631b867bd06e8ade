/*
 * Drives a debt ledger screen whose wording and data depend on the debt type given at
 * construction. Load fetches party summaries into an unfiltered cache, and ApplyFilter copies the
 * parties that match the search into Parties and reselects one. Each selection change runs
 * LoadDetails, which fetches that party's ledger rows, active documents and entries. Settlement
 * and cancellation are raised as events for the host to show; the host must call CancelEntry to
 * finish a cancellation, and both paths end by calling Load again to refresh everything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using WelmeDex.Core.Formatting;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels
{
    public partial class DebtLedgerViewModel : ObservableObject
    {
        private readonly RetailDebtDataService _service;
        /// <summary>
        /// Unfiltered result of the last Load; the totals are summed from this list rather than
        /// from Parties, so typing a search never changes them.
        /// </summary>
        private readonly List<RetailDebtPartySummary> _allParties = new List<RetailDebtPartySummary>();

        [ObservableProperty] private RetailDebtPartySummary _selectedParty;
        [ObservableProperty] private RetailDebtDocumentRecord _selectedDocument;
        [ObservableProperty] private RetailDebtEntryRecord _selectedEntry;
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private string _errorMessage = string.Empty;
        [ObservableProperty] private string _statusMessage = string.Empty;

        public DebtLedgerViewModel(RetailDebtDataService service, string debtType)
        {
            _service = service;
            DebtType = debtType;
        }

        public string DebtType { get; }
        /// <summary>
        /// Only the exact string "RECEIVABLE" selects the customer wording; any other debt type
        /// gets the supplier wording.
        /// </summary>
        public bool IsReceivable => DebtType == "RECEIVABLE";
        public string PartyColumnTitle => IsReceivable ? "Khách hàng" : "Nhà cung cấp";
        public string PartyCodeLabel => IsReceivable ? "Mã khách hàng:" : "Mã nhà cung cấp:";
        public string PartyNameLabel => IsReceivable ? "Tên khách hàng:" : "Tên nhà cung cấp:";
        public string SearchHint => IsReceivable ? "Tìm theo tên hoặc SĐT khách hàng" : "Tìm theo mã, tên hoặc SĐT nhà cung cấp";
        public string SettlementButtonText => IsReceivable ? "Thu nợ" : "Trả nợ";
        public string EmptyMessage => IsReceivable ? "Chưa có công nợ khách hàng." : "Chưa có công nợ nhà cung cấp.";
        public string TotalOutstandingDisplay => MoneyFormatter.FormatCurrency(_allParties.Sum(item => item.OutstandingAmount));
        public string TotalOverdueDisplay => MoneyFormatter.FormatCurrency(_allParties.Sum(item => item.OverdueAmount));
        public bool HasParties => Parties.Count > 0;
        public bool HasSelectedParty => SelectedParty != null;
        /// <summary>
        /// A balance of 0.01 or less counts as settled, so 0.005 outstanding disables the
        /// settlement command.
        /// </summary>
        public bool CanCreateSettlement => SelectedParty != null && SelectedParty.OutstandingAmount > 0.01m;
        public bool CanCancelSelectedEntry => SelectedEntry?.Status == RetailDebtStatus.Posted;

        public ObservableCollection<RetailDebtPartySummary> Parties { get; } = new ObservableCollection<RetailDebtPartySummary>();
        public ObservableCollection<RetailDebtLedgerRow> Ledger { get; } = new ObservableCollection<RetailDebtLedgerRow>();
        public ObservableCollection<RetailDebtDocumentRecord> Documents { get; } = new ObservableCollection<RetailDebtDocumentRecord>();
        public ObservableCollection<RetailDebtEntryRecord> Entries { get; } = new ObservableCollection<RetailDebtEntryRecord>();

        public event Action<DebtSettlementViewModel> SettlementRequested;
        public event Action<RetailDebtEntryRecord> CancellationRequested;

        [RelayCommand]
        public void Load()
        {
            // The id is captured before the reload because ApplyFilter rebuilds Parties; it is
            // used to reselect the same party afterwards.
            var selectedPartyId = SelectedParty?.PartyId;
            try
            {
                ErrorMessage = string.Empty;
                _allParties.Clear();
                _allParties.AddRange(_service.GetPartySummaries(DebtType));
                ApplyFilter(selectedPartyId);
                OnPropertyChanged(nameof(TotalOutstandingDisplay));
                OnPropertyChanged(nameof(TotalOverdueDisplay));
            }
            catch (Exception ex)
            {
                ErrorMessage = "Lỗi tải công nợ: " + ex.Message;
                // On a failed load the cache and all lists are emptied so that stale totals and
                // details are not left on screen.
                ClearDetails();
            }
        }

        [RelayCommand(CanExecute = nameof(CanCreateSettlement))]
        private void CreateSettlement()
        {
            if (SelectedParty == null)
            {
                return;
            }

            // Only posted documents still owing more than 0.01 are offered, earliest due date
            // first, with undated ones last through DateTime.MaxValue and ties broken by document
            // date; due dates of the 10th, none and the 5th come out as 5th, 10th, none.
            var documents = Documents
                .Where(item => item.Status == RetailDebtStatus.Posted
                               && item.OutstandingAmount > 0.01m)
                .OrderBy(item => item.DueDate ?? DateTime.MaxValue)
                .ThenBy(item => item.DocumentDate)
                .ToList();
            if (documents.Count == 0)
            {
                ErrorMessage = "Đối tác không còn chứng từ cần thanh toán.";
                return;
            }

            var settlement = new DebtSettlementViewModel(_service, DebtType, SelectedParty, documents);
            // After a save the whole Load pipeline runs again, which refreshes the totals and
            // reselects the same party by id.
            settlement.Saved += () =>
            {
                StatusMessage = IsReceivable ? "Đã ghi nhận phiếu thu công nợ." : "Đã ghi nhận phiếu trả công nợ.";
                Load();
            };
            // With no subscriber the settlement view model is simply dropped and nothing is shown.
            SettlementRequested?.Invoke(settlement);
        }

        [RelayCommand(CanExecute = nameof(CanCancelSelectedEntry))]
        private void RequestCancelEntry()
        {
            if (SelectedEntry != null)
            {
                // No cancellation happens here; the host is expected to collect a reason and call
                // CancelEntry.
                CancellationRequested?.Invoke(SelectedEntry);
            }
        }

        public void CancelEntry(RetailDebtEntryRecord entry, string reason)
        {
            try
            {
                ErrorMessage = string.Empty;
                // The current user's id goes as an invariant-culture string, or null when no user
                // is signed in.
                _service.CancelEntry(entry.Id, UserSession.Instance.CurrentUser?.Id.ToString(CultureInfo.InvariantCulture), reason);
                StatusMessage = IsReceivable ? "Đã hủy phiếu thu công nợ." : "Đã hủy phiếu trả công nợ.";
                Load();
            }
            catch (Exception ex)
            {
                ErrorMessage = "Không thể hủy phiếu: " + ex.Message;
            }
        }

        /// <summary>
        /// Because a selection change reloads details, every ApplyFilter that changes the selection
        /// makes three service calls.
        /// </summary>
        partial void OnSelectedPartyChanged(RetailDebtPartySummary value)
        {
            OnPropertyChanged(nameof(HasSelectedParty));
            OnPropertyChanged(nameof(CanCreateSettlement));
            CreateSettlementCommand.NotifyCanExecuteChanged();
            LoadDetails(value);
        }

        partial void OnSelectedEntryChanged(RetailDebtEntryRecord value)
        {
            OnPropertyChanged(nameof(CanCancelSelectedEntry));
            RequestCancelEntryCommand.NotifyCanExecuteChanged();
        }

        partial void OnSearchTextChanged(string value)
        {
            // The filter is reapplied on each change of the search text, keeping the current party
            // if it still matches.
            ApplyFilter(SelectedParty?.PartyId);
        }

        private void ApplyFilter(string selectedPartyId)
        {
            var filter = Normalize(SearchText);
            Parties.Clear();
            // An empty filter keeps every party; otherwise code, name or phone must contain the
            // filter after both sides pass through Normalize.
            foreach (var item in _allParties.Where(item =>
                filter.Length == 0
                || Normalize(item.PartyCode).Contains(filter, StringComparison.Ordinal)
                || Normalize(item.PartyName).Contains(filter, StringComparison.Ordinal)
                || Normalize(item.PartyPhone).Contains(filter, StringComparison.Ordinal)))
            {
                Parties.Add(item);
            }

            OnPropertyChanged(nameof(HasParties));
            // The id is matched without regard to case, with the first visible party as the
            // fallback; when nothing matches this becomes null, and LoadDetails then leaves the
            // detail lists empty.
            SelectedParty = Parties.FirstOrDefault(item => string.Equals(item.PartyId, selectedPartyId, StringComparison.OrdinalIgnoreCase))
                            ?? Parties.FirstOrDefault();
        }

        private void LoadDetails(RetailDebtPartySummary party)
        {
            // The lists are cleared first so that a null party leaves nothing shown. If a later
            // service call throws, the rows already added stay in place.
            Ledger.Clear();
            Documents.Clear();
            Entries.Clear();
            SelectedDocument = null;
            SelectedEntry = null;
            if (party == null)
            {
                return;
            }

            try
            {
                foreach (var row in _service.GetLedger(DebtType, party.PartyId))
                {
                    Ledger.Add(row);
                }

                // Only active documents are listed, but entries include canceled ones; any entry
                // whose status is not Posted keeps the cancel command disabled.
                foreach (var document in _service.GetDocuments(DebtType, party.PartyId, activeOnly: true))
                {
                    Documents.Add(document);
                }

                foreach (var entry in _service.GetEntries(DebtType, party.PartyId, includeCanceled: true))
                {
                    Entries.Add(entry);
                }

                SelectedDocument = Documents.FirstOrDefault();
                SelectedEntry = Entries.FirstOrDefault();
            }
            catch (Exception ex)
            {
                ErrorMessage = "Lỗi tải chi tiết công nợ: " + ex.Message;
            }
        }

        private void ClearDetails()
        {
            // This also empties the party cache, unlike LoadDetails. Setting SelectedParty to null
            // runs LoadDetails(null) as well.
            _allParties.Clear();
            Parties.Clear();
            SelectedParty = null;
            Ledger.Clear();
            Documents.Clear();
            Entries.Clear();
            OnPropertyChanged(nameof(HasParties));
            OnPropertyChanged(nameof(TotalOutstandingDisplay));
            OnPropertyChanged(nameof(TotalOverdueDisplay));
        }

        /// <summary>
        /// Makes search accent- and case-insensitive. The text is trimmed and lowercased,
        /// decomposed with FormD, stripped of non-spacing marks and recomposed. The character đ has
        /// no decomposition, so it is mapped to d directly; "Nguyễn Đức" becomes "nguyen duc".
        /// </summary>
        private static string Normalize(string value)
        {
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(normalized.Length);
            foreach (var ch in normalized)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                builder.Append(ch == '\u0111' ? 'd' : ch);
            }

            return builder.ToString().Normalize(NormalizationForm.FormC);
        }
    }
}
