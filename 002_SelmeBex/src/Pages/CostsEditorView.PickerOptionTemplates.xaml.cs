using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace SelmeBex.Pages;

public sealed partial class CostsEditorView : UserControl
{
    // Row of the store picker: a check box bound to the option's selection, with the store name and its marketplace.
    private const string StoreOptionTemplateXaml = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
            <CheckBox IsChecked="{Binding IsSelected, Mode=TwoWay}">
                <StackPanel>
                    <TextBlock Text="{Binding Name, Mode=OneTime}" />
                    <TextBlock Text="{Binding Marketplace, Mode=OneTime}" />
                </StackPanel>
            </CheckBox>
        </DataTemplate>
        """;

    // Row of the article picker: a check box bound to the option's selection, with codes, name,
    // a marketplace badge carrying the store name as tooltip, and the product photo.
    private const string ArticleOptionTemplateXaml = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
            <CheckBox IsChecked="{Binding IsSelected, Mode=TwoWay}">
                <StackPanel>
                    <TextBlock Text="{Binding CodesText, Mode=OneTime}" />
                    <TextBlock Text="{Binding DisplayName, Mode=OneTime}" />
                    <Border ToolTipService.ToolTip="{Binding StoreName, Mode=OneTime}"
                            Visibility="{Binding MarketplaceVisibility, Mode=OneTime}">
                        <TextBlock Text="{Binding Marketplace, Mode=OneTime}" />
                    </Border>
                    <Image Source="{Binding PhotoUrl, Mode=OneTime, Converter={StaticResource ProductPhotoImageSourceConverter}}" />
                </StackPanel>
            </CheckBox>
        </DataTemplate>
        """;

    /// <summary>
    /// Each call parses the string again and returns a new template.
    /// </summary>
    private static DataTemplate CreateStoreOptionTemplate()
    {
        // XamlReader.Load parses the markup at run time, so a typo in the template string fails
        // here with an exception, not at build. The cast holds only while the root element stays a
        // DataTemplate.
        return (DataTemplate)XamlReader.Load(StoreOptionTemplateXaml);
    }

    private static DataTemplate CreateArticleOptionTemplate()
    {
        // The converter key must be reachable as a resource where rows are built. OneTime bindings
        // keep the values a row had when created.
        return (DataTemplate)XamlReader.Load(ArticleOptionTemplateXaml);
    }
}
