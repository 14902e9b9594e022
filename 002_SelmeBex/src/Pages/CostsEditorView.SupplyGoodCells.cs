/*
 * Builds the WinUI elements for the supply-goods columns of the costs table, choosing a factory by
 * the cell's template key. Each factory starts from a Grid whose width follows the cell's Width,
 * then adds text or images bound directly to the cell. Text cells read their value once. The
 * product cell places a photo beside the name and vendor code, and its images get a converter
 * looked up first in the control's resources and then in the application's.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using SelmeBex.Domain.Profitability;
using SelmeBex.Services;
using SelmeBex.ViewModels.DataTable;

namespace SelmeBex.Pages;

public sealed partial class CostsEditorView : UserControl
{
    private const string ProductPhotoConverterKey = "ProductPhotoImageSourceConverter";

    private const string CellConverterKey = "CostsEditorViewCellConverter";

    /// <summary>
    /// Builds the cells of an opened supply's goods that the factories below make from the cell.
    /// </summary>
    private Grid? CreateCell(CostsTableCell cell) => cell.TemplateKey switch
    {
        CostsTableColumns.SupplyProductKey => CreateProductCell(cell),
        CostsTableColumns.SupplySizeKey => CreateSizeCell(cell),
        CostsTableColumns.SupplyBarcodeKey => CreateBarcodeCell(cell),
        CostsTableColumns.SupplyQuantityKey => CreateQuantityCell(cell),
        _ => null
    };

    private Grid CreateQuantityCell(CostsTableCell cell)
    {
        return CreateTextCell(cell, "SupplyGood.QuantityText");
    }

    private Grid CreateBarcodeCell(CostsTableCell cell)
    {
        return CreateTextCell(cell, "SupplyGood.Barcode");
    }

    private Grid CreateSizeCell(CostsTableCell cell)
    {
        return CreateTextCell(cell, "SupplyGood.SizeText");
    }

    private Grid CreateProductCell(CostsTableCell cell)
    {
        // The photo takes the first column, with the larger preview in its tooltip; name and vendor
        // code are stacked in rows of the second column.
        var grid = CreateCellGrid(cell);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var nameText = new TextBlock();
        nameText.SetBinding(TextBlock.TextProperty, CreateBinding(cell, "SupplyGood.DisplayName", BindingMode.OneTime));
        Grid.SetColumn(nameText, 1);
        grid.Children.Add(nameText);

        var vendorCodeText = new TextBlock();
        vendorCodeText.SetBinding(TextBlock.TextProperty, CreateBinding(cell, "SupplyGood.VendorCodeText", BindingMode.OneTime));
        Grid.SetColumn(vendorCodeText, 1);
        Grid.SetRow(vendorCodeText, 1);
        grid.Children.Add(vendorCodeText);

        var converter = FindConverter(ProductPhotoConverterKey);

        var previewImage = new Image();
        var previewBinding = CreateBinding(cell, "SupplyGood.PhotoUrl", BindingMode.OneWay);
        // Both images share one converter instance; only the preview passes the "preview"
        // parameter, and the converter decides what that changes.
        previewBinding.Converter = converter;
        previewBinding.ConverterParameter = "preview";
        previewImage.SetBinding(Image.SourceProperty, previewBinding);

        // The 40×40 thumbnail spans both rows, so it sits beside the name and vendor code.
        var photoImage = new Image { Width = 40, Height = 40 };
        var photoBinding = CreateBinding(cell, "SupplyGood.PhotoUrl", BindingMode.OneWay);
        photoBinding.Converter = converter;
        photoImage.SetBinding(Image.SourceProperty, photoBinding);
        Grid.SetRowSpan(photoImage, 2);
        // Hovering the thumbnail shows the preview image as its tooltip.
        ToolTipService.SetToolTip(photoImage, previewImage);
        grid.Children.Add(photoImage);

        return grid;
    }

    /// <summary>
    /// Binds one-time, so a later change to the value under the path does not refresh an already
    /// built cell.
    /// </summary>
    private static Grid CreateTextCell(CostsTableCell cell, string path)
    {
        var grid = CreateCellGrid(cell);
        var text = new TextBlock();
        text.SetBinding(TextBlock.TextProperty, CreateBinding(cell, path, BindingMode.OneTime));
        grid.Children.Add(text);
        return grid;
    }

    private static Grid CreateCellGrid(CostsTableCell cell)
    {
        var grid = new Grid();
        // One-way, so a width change on the cell can resize the existing grid when the cell raises
        // change notification.
        grid.SetBinding(FrameworkElement.WidthProperty, CreateBinding(cell, "Width", BindingMode.OneWay));
        return grid;
    }

    /// <summary>
    /// The cell itself is the binding source, so the binding does not depend on DataContext. For
    /// example, "SupplyGood.Barcode" reads cell.SupplyGood.Barcode.
    /// </summary>
    private static Binding CreateBinding(CostsTableCell cell, string path, BindingMode mode)
    {
        return new Binding
        {
            Source = cell,
            Path = new PropertyPath(path),
            Mode = mode
        };
    }

    private IValueConverter FindConverter(string key)
    {
        // The control's own resources take precedence over an application-wide entry with the same
        // key.
        return (IValueConverter)(Resources.ContainsKey(key) ? Resources[key] : Application.Current.Resources[key]);
    }
}
