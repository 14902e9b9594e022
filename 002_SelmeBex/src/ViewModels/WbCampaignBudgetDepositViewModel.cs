/*
 * Dialog state for depositing a whole-ruble amount into one campaign's budget through
 * WbAdvertisingBudgetService. AmountText and SourceIndex are bound inputs. SubmitAsync validates
 * them, calls DepositAsync and stores the outcome in Result. Once a deposit succeeds, or ends with
 * WbBudgetDepositUncertainException, the form is locked: CanEdit and CanSubmit stay false, so the
 * deposit cannot be sent again from it.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using SelmeBex.Domain.Promotion;
using SelmeBex.Services.Advertising;
using SelmeBex.Services.Api;

namespace SelmeBex.ViewModels;

public sealed class WbCampaignBudgetDepositViewModel : INotifyPropertyChanged
{
    private readonly WbAdvertisingBudgetService _service;
    private readonly string _campaignName;
    private readonly string _storeName;
    private readonly string _balanceText;
    private string _amountText;
    private int _sourceIndex;
    private bool _isBusy;
    private bool _submissionFinished;

    public WbCampaignBudgetDepositViewModel(
        WbAdvertisingBudgetService service,
        string storeId,
        long campaignId,
        string campaignName,
        string storeName,
        string balanceText)
    {
        _service = service;
        _campaignName = campaignName;
        _storeName = storeName;
        _balanceText = balanceText;
        _amountText = "";
        StoreId = storeId;
        CampaignId = campaignId;
        Error = "";
    }

    public string StoreId { get; }
    public long CampaignId { get; }
    public string CampaignText => $"{_campaignName} · ID {CampaignId}";
    public string StoreText => _storeName;
    public string BalanceText => "Баланс кампании: " + _balanceText;

    public string AmountText
    {
        get => _amountText;
        // Every assignment notifies, even with the same text, because CanSubmit depends on the
        // amount.
        set { _amountText = value; Changed(); Changed(nameof(CanSubmit)); }
    }

    public int SourceIndex
    {
        get => _sourceIndex;
        set { _sourceIndex = value; Changed(); }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set { _isBusy = value; Changed(); Changed(nameof(CanSubmit)); Changed(nameof(CanEdit)); }
    }

    /// <summary>
    /// Both flags read _submissionFinished, which is never reset, so a finished form stays locked
    /// for this instance.
    /// </summary>
    public bool CanEdit => !IsBusy && !_submissionFinished;
    public bool CanSubmit => !IsBusy && !_submissionFinished && !string.IsNullOrWhiteSpace(AmountText);
    public string Error { get; private set; }
    public WbBudgetDepositOutcome? Result { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public async Task<bool> SubmitAsync()
    {
        if (!CanSubmit) return false;
        Error = "";
        Changed(nameof(Error));

        // Regular, no-break and narrow no-break spaces are removed first. NumberStyles.None then
        // accepts only digits, so "1 500" becomes 1500, while "-5", "1500,50" and values beyond
        // int range fail. Zero is rejected by the positivity check.
        if (!int.TryParse(AmountText.Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", ""),
            NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            Error = "Введите положительную сумму в целых рублях, без копеек.";
            Changed(nameof(Error));
            return false;
        }

        IsBusy = true;
        try
        {
            // An index other than 0, 1 or 2 throws inside the try, so the general catch shows the
            // message and the form stays editable.
            var source = SourceIndex switch
            {
                0 => PromotionBudgetSource.Account,
                1 => PromotionBudgetSource.Netting,
                2 => PromotionBudgetSource.Bonus,
                _ => throw new ArgumentException("Выберите источник списания.")
            };
            Result = await _service.DepositAsync(StoreId, CampaignId, amount, source);
            _submissionFinished = true;
            return true;
        }
        catch (WbBudgetDepositUncertainException ex)
        {
            // The outcome of this deposit is uncertain, so the form locks exactly as it does after
            // a success.
            _submissionFinished = true;
            Error = ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure leaves _submissionFinished false, so the user can correct the
            // input and submit again.
            Error = ex.Message;
            return false;
        }
        finally
        {
            // Error is assigned without notifying in the branches above, so it is announced once
            // here. Resetting IsBusy last also re-announces CanSubmit and CanEdit with the final
            // _submissionFinished value.
            Changed(nameof(Error));
            IsBusy = false;
        }
    }

    private void Changed([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
