/*
 * Lists past orders for a date range and optional search text, and shows the lines and total of
 * the order the user selects. Changing either date or the search text reruns Load, which checks
 * the range, asks the report repository for matching orders and refills Items. Changing
 * SelectedOrder refills SelectedLines from the repository. SelectedTotalDisplay is recomputed on
 * read and is not observable on its own, so every path that changes the lines raises its change
 * notice by hand. Repository errors go to ErrorMessage instead of escaping.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models.Reports;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.ViewModels
{
    public partial class OrderHistoryViewModel : ObservableObject
    {
        private readonly IReportRepository _repo;
        /// <summary>
        /// True only inside SetDateRange, so that setting both dates runs Load once and not after
        /// each date.
        /// </summary>
        private bool _suppressLoad;

        public ObservableCollection<OrderSummary> Items { get; } = new();
        public ObservableCollection<OrderLine> SelectedLines { get; } = new();
        /// <summary>
        /// Summed on each read, e.g. lines of 30000 and 12500 give 42500.
        /// </summary>
        public decimal SelectedTotal => SelectedLines.Sum(line => line.LineTotal);
        public string SelectedTotalDisplay => MoneyFormatter.FormatCurrency(SelectedTotal);

        [ObservableProperty] private DateTime _dateFrom = DateTime.Today;
        [ObservableProperty] private DateTime _dateTo = DateTime.Today;
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private OrderSummary? _selectedOrder;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private string _errorMessage = string.Empty;

        public OrderHistoryViewModel(IReportRepository repo)
        {
            _repo = repo;
            Load();
        }

        [RelayCommand]
        private void Load()
        {
            ErrorMessage = string.Empty;
            // Only the date parts are compared; a reversed range clears results and selection
            // without calling the repository.
            if (DateFrom.Date > DateTo.Date)
            {
                ErrorMessage = "Ngày bắt đầu không được lớn hơn ngày kết thúc.";
                Items.Clear();
                SelectedOrder = null;
                SelectedLines.Clear();
                OnPropertyChanged(nameof(SelectedTotalDisplay));
                return;
            }

            IsLoading = true;
            try
            {
                Items.Clear();
                // A blank or whitespace search passes null, and other text is trimmed before the
                // query.
                var q = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim();
                var from = DateFrom.Date;
                // The upper bound is midnight after DateTo, e.g. a DateTo of 5 March gives 6
                // March, so orders during the last day fall inside the range.
                var to = DateTo.Date.AddDays(1);
                foreach (var item in _repo.GetOrderHistory(from, to, q))
                    Items.Add(item);

                // The selection is kept only if its OrderId is still in the new results; setting
                // it to null runs OnSelectedOrderChanged, which empties the lines.
                if (SelectedOrder is not null && Items.All(i => i.OrderId != SelectedOrder.OrderId))
                    SelectedOrder = null;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                Items.Clear();
                SelectedOrder = null;
                SelectedLines.Clear();
                OnPropertyChanged(nameof(SelectedTotalDisplay));
            }
            finally
            {
                IsLoading = false;
            }
        }

        private void SetDateRange(DateTime from, DateTime to)
        {
            // Both assignments raise change events, but the flag stops their handlers from
            // loading, and the single Load below sees both new dates.
            _suppressLoad = true;
            DateFrom = from;
            DateTo = to;
            _suppressLoad = false;
            Load();
        }

        partial void OnDateFromChanged(DateTime value)
        {
            if (!_suppressLoad) Load();
        }
        partial void OnDateToChanged(DateTime value)
        {
            if (!_suppressLoad) Load();
        }
        partial void OnSearchTextChanged(string value) => Load();

        partial void OnSelectedOrderChanged(OrderSummary? value)
        {
            SelectedLines.Clear();
            if (value is null)
            {
                OnPropertyChanged(nameof(SelectedTotalDisplay));
                return;
            }
            try
            {
                foreach (var l in _repo.GetOrderLines(value.OrderId))
                    SelectedLines.Add(l);
            }
            catch (Exception ex) { ErrorMessage = ex.Message; }
            finally { OnPropertyChanged(nameof(SelectedTotalDisplay)); }
        }
    }
}
