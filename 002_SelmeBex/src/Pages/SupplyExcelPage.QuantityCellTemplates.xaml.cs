/*
 * Defines four grid-cell templates as raw XAML strings and turns each into a DataTemplate by
 * parsing it at run time with XamlReader.Load. Every template's root Grid binds its Width to the
 * cell's data context, so that context must expose Width along with a Row or a Group object. The
 * size and selection templates read from Row, the group quantity template writes back to Group,
 * and the size quantity template writes back to Row. The size template also looks up a
 * BooleanVisibilityConverter resource by StaticResource, so it needs that resource to be reachable
 * wherever it is used.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using SelmeBex.Services;
using SelmeBex.ViewModels;
using SelmeBex.ViewModels.DataTable;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using System.Collections.Concurrent;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace SelmeBex.Pages
{
    public sealed partial class SupplyExcelPage : Page, IDisposable
    {
        /// <summary>Size cell: technical size and, when present, its caption with a tooltip.</summary>
        private const string SizeCellTemplateXaml = """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <Grid Width="{Binding Width}">
                    <StackPanel>
                        <TextBlock Text="{Binding Row.TechSizeText, Mode=OneTime}" />
                        <TextBlock Text="{Binding Row.SizeCaptionText, Mode=OneTime}"
                                   ToolTipService.ToolTip="{Binding Row.SizeCaptionText, Mode=OneTime}"
                                   Visibility="{Binding Row.HasSizeCaption, Mode=OneTime, Converter={StaticResource BooleanVisibilityConverter}}" />
                    </StackPanel>
                </Grid>
            </DataTemplate>
            """;

        /// <summary>Selection cell: check box bound two-way to the row's selection.</summary>
        private const string SelectionCellTemplateXaml = """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <Grid Width="{Binding Width}">
                    <CheckBox IsChecked="{Binding Row.IsSelected, Mode=TwoWay}" />
                </Grid>
            </DataTemplate>
            """;

        /// <summary>Group quantity cell: number box bound two-way to the group's total quantity to supply.</summary>
        private const string QuantityCellTemplateXaml = """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <Grid Width="{Binding Width}">
                    <NumberBox Value="{Binding Group.QuantityToSupplyTotal, Mode=TwoWay}" />
                </Grid>
            </DataTemplate>
            """;

        /// <summary>Size quantity cell: number box bound two-way to the quantity typed for one size.</summary>
        private const string SizeQuantityCellTemplateXaml = """
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                <Grid Width="{Binding Width}">
                    <NumberBox Value="{Binding Row.QuantityToSupplyInput, Mode=TwoWay}" />
                </Grid>
            </DataTemplate>
            """;

        /// <summary>
        /// Parses the markup again on every call, so each call returns a new template, and markup
        /// errors only show up here at run time. Its bindings are OneTime, so the size text and
        /// caption do not change after the cell first binds, even if the row changes later.
        /// </summary>
        private static DataTemplate CreateSizeCellTemplate() => (DataTemplate)XamlReader.Load(SizeCellTemplateXaml);

        /// <summary>
        /// The check box binds two-way, so ticking it sets Row.IsSelected directly on the row
        /// object.
        /// </summary>
        private static DataTemplate CreateSelectionCellTemplate() => (DataTemplate)XamlReader.Load(SelectionCellTemplateXaml);

        /// <summary>
        /// The NumberBox Value is a double and binds two-way, so an edit in this cell writes the
        /// group total back through the QuantityToSupplyTotal setter.
        /// </summary>
        private static DataTemplate CreateQuantityCellTemplate() => (DataTemplate)XamlReader.Load(QuantityCellTemplateXaml);

        /// <summary>
        /// Same as the group template, but each size row writes back through its own
        /// Row.QuantityToSupplyInput.
        /// </summary>
        private static DataTemplate CreateSizeQuantityCellTemplate() => (DataTemplate)XamlReader.Load(SizeQuantityCellTemplateXaml);
    }
}
