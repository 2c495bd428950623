/*
 * Plain settings classes, one per section of the formatted export. Each holds colours as hex text,
 * alignments as text, border styles and a font. Property initializers supply the defaults, so a
 * new instance, or one deserialized from JSON that omits a property, starts with these values.
 * DeliverFormattedExportStyleSettings holds one object per section and turns them into runtime
 * styles.
 */
using System.Text.Json;
using AlnoRex.RibbonButtons.Deliver.FormattedExport;
using AlnoRex.RibbonButtons.Deliver.Models;

namespace AlnoRex.RibbonButtons.Deliver.Services;

/// <summary>
/// Family defaults to Arial, with bold and italic off. Each section overrides only the size and
/// bold flag through its own initializer.
/// </summary>
public sealed class DeliverFormattedExportFontStyle
{
    public string FontFamily { get; set; } = "Arial";
    public double FontSize { get; set; } = 11;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
}

public sealed class DeliverFormattedExportTitleStyleSettings
{
    public string FillHex { get; set; } = "#C9C9C9";
    public string FontColorHex { get; set; } = "#000000";
    public string HorizontalAlignment { get; set; } = "Center";
    public string VerticalAlignment { get; set; } = "Center";
    public DeliverFormattedBorderStyle OuterBorder { get; set; } = DeliverFormattedBorderStyle.ThickSolid;
    /// <summary>
    /// The nested initializer keeps the class defaults for family and italic, giving 16-point bold
    /// Arial.
    /// </summary>
    public DeliverFormattedExportFontStyle Font { get; set; } = new() { FontSize = 16, Bold = true };
}

public sealed class DeliverFormattedExportTableHeaderStyleSettings
{
    public string FillHex { get; set; } = "#C9C9C9";
    public string FontColorHex { get; set; } = "#000000";
    public string HorizontalAlignment { get; set; } = "Center";
    public string VerticalAlignment { get; set; } = "Center";
    /// <summary>
    /// The header has separate outer and inner borders. The title above has only an outer border.
    /// </summary>
    public DeliverFormattedBorderStyle OuterBorder { get; set; } = DeliverFormattedBorderStyle.ThickSolid;
    public DeliverFormattedBorderStyle InnerBorder { get; set; } = DeliverFormattedBorderStyle.ThinSolid;
    public DeliverFormattedExportFontStyle Font { get; set; } = new() { FontSize = 12 };
}

public sealed class DeliverFormattedExportDataRowStyleSettings
{
    public string NormalFillHex { get; set; } = "#FFFFFF";
    public string FontColorHex { get; set; } = "#000000";
    public string HorizontalAlignment { get; set; } = "Left";
    public string VerticalAlignment { get; set; } = "Center";
    public string StripeFillHex { get; set; } = "#F5F5F5";
    /// <summary>
    /// Striping is on by default, alternating NormalFillHex with StripeFillHex.
    /// </summary>
    public bool EnableStriping { get; set; } = true;
    public DeliverFormattedBorderStyle OuterBorder { get; set; } = DeliverFormattedBorderStyle.ThickSolid;
    public DeliverFormattedBorderStyle InnerHorizontalBorder { get; set; } = DeliverFormattedBorderStyle.ThinSolid;
    /// <summary>
    /// Data rows carry separate inner horizontal and inner vertical borders, defaulting to thin
    /// solid and dashed.
    /// </summary>
    public DeliverFormattedBorderStyle InnerVerticalBorder { get; set; } = DeliverFormattedBorderStyle.Dashed;
    public DeliverFormattedExportFontStyle Font { get; set; } = new() { FontSize = 11 };
}

/// <summary>
/// This type is reused for the group header, footer, table footer and unknown-row sections.
/// </summary>
public sealed class DeliverFormattedExportFooterStyleSettings
{
    public string FillHex { get; set; } = "#FFFFFF";
    public string FontColorHex { get; set; } = "#000000";
    public string HorizontalAlignment { get; set; } = "Left";
    public string VerticalAlignment { get; set; } = "Center";
    /// <summary>
    /// With no initializer, the border takes the enum's default value.
    /// </summary>
    public DeliverFormattedBorderStyle OuterBorder { get; set; }
    public DeliverFormattedExportFontStyle Font { get; set; } = new() { FontSize = 12, Bold = true };
}


/// <summary>
/// Empty rows carry only a fill and an outer border, with no font, colour or alignment.
/// </summary>
public sealed class DeliverFormattedExportEmptyRowStyleSettings
{
    public string FillHex { get; set; } = "#FFFFFF";
    public DeliverFormattedBorderStyle OuterBorder { get; set; }
}
