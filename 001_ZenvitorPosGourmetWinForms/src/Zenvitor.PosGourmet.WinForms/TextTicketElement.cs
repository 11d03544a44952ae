/*
 * Holds one editable ticket text element, with its kind, text, alignment, enabled and emphasis
 * settings; Copy returns a new instance carrying all five values.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class TextTicketElement {
    public string Kind { get; set; } = "Text";
    public string Text { get; set; } = string.Empty;
    public string Alignment { get; set; } = "Left";
    public bool Enabled { get; set; } = true;
    public bool Emphasized { get; set; }

    public TextTicketElement Copy() => new() { Kind = Kind, Text = Text, Alignment = Alignment, Enabled = Enabled, Emphasized = Emphasized };
}
