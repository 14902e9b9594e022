/*
 * Subscribes the page's load event and its dialog, picker, button, checkbox and flyout controls to
 * their handlers.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SelmeBex.Pages;

public sealed partial class SupplyExcelPage : Page, IDisposable
{
    private void AttachLayoutEventHandlers()
    {
        Loaded += Page_Loaded;
        BulkQuantityDialog.PrimaryButtonClick += BulkQuantityDialog_PrimaryButtonClick;
        BulkQuantityValueBox.ValueChanged += BulkQuantityValue_Changed;
        // All four mode and direction options share one handler, so it runs whenever any of them
        // becomes checked.
        BulkQuantityAmountMode.Checked += BulkQuantityMode_Checked;
        BulkQuantityPercentMode.Checked += BulkQuantityMode_Checked;
        BulkQuantityIncrease.Checked += BulkQuantityMode_Checked;
        BulkQuantityDecrease.Checked += BulkQuantityMode_Checked;
        AnalysisPeriodPicker.DateChanged += AnalysisPeriodPicker_DateChanged;
        RecalculateButton.Click += RecalculateButton_Click;
        // Checked and Unchecked go to the same handler, so it runs on both transitions.
        SelectAllCheckBox.Checked += SelectAllCheckBox_Changed;
        SelectAllCheckBox.Unchecked += SelectAllCheckBox_Changed;
        SupplySheetFlyout.Opening += SupplySheetFlyout_Opening;
        ConfirmCreateWorkbookButton.Click += ConfirmCreateWorkbookButton_Click;
    }
}
