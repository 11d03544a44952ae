/*
 * Runs a full-screen editor for a text receipt layout. It reads the layout JSON into a list of
 * TextTicketElement, lets the user reorder, add, remove and edit blocks, and re-renders a paper
 * preview after each change. The list box mirrors that list index for index: RefreshBlocks
 * rebuilds it, and a new selection loads the block into the property controls, whose change events
 * write the values back to the element. Only the apply button stores a new LayoutJson and sets
 * DialogResult.OK. Cancel, the close button and Escape leave LayoutJson as the normalized input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Zenvitor.PosGourmet.Core;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class TextTicketDesignerForm:Form
{
/// <summary>
/// Working copy of the layout blocks. Item i of _blocks always shows element i, so every structural
/// change is followed by RefreshBlocks.
/// </summary>
readonly List<TextTicketElement> _elements;
readonly ListBox _blocks=new(){Dock=DockStyle.Fill,IntegralHeight=false,Font=new Font("Segoe UI Semibold",10)};
readonly CheckBox _enabled=new(){Text="Apresentar este bloco",AutoSize=true};
readonly CheckBox _emphasized=new(){Text="Texto em destaque (maior)",AutoSize=true};
readonly ComboBox _alignment=new(){DropDownStyle=ComboBoxStyle.DropDownList};
readonly TextBox _content=new(){Multiline=true,ScrollBars=ScrollBars.Vertical,Font=new Font("Consolas",10)};
readonly ComboBox _paperWidth=new(){DropDownStyle=ComboBoxStyle.DropDownList};
readonly Panel _previewHost=new(){Dock=DockStyle.Fill,AutoScroll=true,BackColor=Color.FromArgb(207,214,221)};
readonly TicketPaperPreview _preview=new();
/// <summary>
/// The logo flag and path are only passed on to RenderPreview; nothing in the editor changes them.
/// </summary>
readonly bool _logoEnabled;
readonly string _logoFilePath;
/// <summary>
/// True while LoadSelected fills the controls. The CheckedChanged and TextChanged events fired by
/// those assignments then return early in UpdateSelected. Without it, loading a block would write
/// half-loaded control values back into it.
/// </summary>
bool _loadingSelection;
/// <summary>
/// Starts as Write(Read(input)), so a cancelled dialog still exposes the normalized form of the
/// incoming layout.
/// </summary>
public string LayoutJson{get;private set;}
public int SelectedPaperWidthMillimeters{get;private set;}

/// <summary>
/// The call order matters. Controls must exist before BindEvents wires them, and RefreshBlocks(0)
/// runs after binding so that selecting the first block fires LoadSelected. The form has no border
/// and fills the working area of the screen under the cursor.
/// </summary>
public TextTicketDesignerForm(string layoutJson,int paperWidthMillimeters,bool logoEnabled=false,string? logoFilePath=null)
{
_elements=TextTicketLayout.Read(layoutJson);
LayoutJson=TextTicketLayout.Write(_elements);
SelectedPaperWidthMillimeters=paperWidthMillimeters;
_logoEnabled=logoEnabled;
_logoFilePath=logoFilePath??string.Empty;
Text="Editor do talão TXT";FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.Manual;
Bounds=Screen.FromPoint(Cursor.Position).WorkingArea;MinimumSize=new Size(1000,680);
BackColor=Theme.Background;ForeColor=Theme.Text;Font=new Font("Segoe UI",10);KeyPreview=true;
BuildLayout();BindEvents();RefreshBlocks(0);UpdatePreview();
// KeyPreview lets Escape reach the form even when a child control has focus; it closes without
// saving.
KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Escape)Close();};
}

void BuildLayout()
{
var top=new Panel{Dock=DockStyle.Top,Height=74,BackColor=Theme.Navy,Padding=new Padding(24,0,0,0)};
top.Controls.Add(new Label{Dock=DockStyle.Fill,Text="DESENHAR TALÃO DE VENDA TXT",ForeColor=Color.White,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI Semibold",17)});
var close=Theme.Button("FECHAR",Theme.Red,74);close.Dock=DockStyle.Right;close.Width=120;close.Click+=(_,_)=>Close();top.Controls.Add(close);

var body=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Padding=new Padding(16)};
body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,46));body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,54));
body.Controls.Add(BuildEditor(),0,0);body.Controls.Add(BuildPreview(),1,0);

var actions=new Panel{Dock=DockStyle.Bottom,Height=78,Padding=new Padding(18,12,18,12),BackColor=Theme.Surface};
var cancel=Theme.Button("CANCELAR",Theme.Red,54);cancel.Dock=DockStyle.Right;cancel.Width=170;cancel.Click+=(_,_)=>Close();
var apply=Theme.Button("APLICAR DESENHO",Theme.Green,54);apply.Dock=DockStyle.Right;apply.Width=230;apply.Click+=(_,_)=>SaveLayout();
var reset=Theme.Button("REPOR MODELO ZENVITOR",Theme.NavySoft,54);reset.Dock=DockStyle.Left;reset.Width=240;reset.Click+=(_,_)=>ResetLayout();
actions.Controls.Add(cancel);actions.Controls.Add(apply);actions.Controls.Add(reset);

// The fill body is added first, so the top bar and the action strip claim their edges before the
// body takes the remaining space.
Controls.Add(body);Controls.Add(actions);Controls.Add(top);
}

Control BuildEditor()
{
var editor=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=4,ColumnCount=1,Margin=new Padding(0,0,10,0)};
// The block list gets 35% and the properties card 65% of the height left after the fixed 106 px
// button grid and the 118 px token area.
editor.RowStyles.Add(new RowStyle(SizeType.Percent,35));editor.RowStyles.Add(new RowStyle(SizeType.Absolute,106));editor.RowStyles.Add(new RowStyle(SizeType.Percent,65));editor.RowStyles.Add(new RowStyle(SizeType.Absolute,118));
editor.Controls.Add(Card("BLOCOS DO TALÃO",_blocks),0,0);

var actionPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=5,RowCount=2,Padding=new Padding(0,5,0,5)};
for(int i=0;i<5;i++)actionPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,20));
actionPanel.RowStyles.Add(new RowStyle(SizeType.Percent,50));actionPanel.RowStyles.Add(new RowStyle(SizeType.Percent,50));
AddAction(actionPanel,"↑ SUBIR",0,0,()=>MoveSelected(-1));AddAction(actionPanel,"↓ DESCER",1,0,()=>MoveSelected(1));AddAction(actionPanel,"+ TEXTO",2,0,()=>AddElement("Text","Novo texto"));AddAction(actionPanel,"+ 2 COLUNAS",3,0,()=>AddElement("Pair","Descrição|Valor"));AddAction(actionPanel,"+ LOGÓTIPO",4,0,()=>AddElement("Logo",""));
AddAction(actionPanel,"+ LINHA",0,1,()=>AddElement("Rule",""));AddAction(actionPanel,"+ ESPAÇO",1,1,()=>AddElement("Blank",""));AddAction(actionPanel,"+ PAGAM.",2,1,()=>AddElement("Payments",""));AddAction(actionPanel,"+ PONTOS",3,1,()=>AddElement("DottedRule",""));AddAction(actionPanel,"REMOVER",4,1,RemoveSelected,Theme.Red);
editor.Controls.Add(actionPanel,0,1);

var properties=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=3,Padding=new Padding(12,28,12,10),BackColor=Theme.Surface};
properties.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,35));properties.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,65));
properties.RowStyles.Add(new RowStyle(SizeType.Absolute,38));properties.RowStyles.Add(new RowStyle(SizeType.Absolute,42));properties.RowStyles.Add(new RowStyle(SizeType.Percent,100));
// Each Choice keeps the value stored in the element apart from the Portuguese label shown in the
// combo box.
_enabled.Dock=DockStyle.Fill;_emphasized.Dock=DockStyle.Fill;_alignment.DisplayMember=nameof(Choice.Label);_alignment.Items.AddRange(new object[]{new Choice("Left","À esquerda"),new Choice("Center","Ao centro"),new Choice("Right","À direita")});_alignment.Dock=DockStyle.Fill;
properties.Controls.Add(_enabled,0,0);properties.Controls.Add(_emphasized,1,0);properties.Controls.Add(Caption("ALINHAMENTO"),0,1);properties.Controls.Add(_alignment,1,1);properties.Controls.Add(Caption("CONTEÚDO\n| separa colunas"),0,2);
_content.Dock=DockStyle.Fill;properties.Controls.Add(_content,1,2);
var propertyCard=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Surface};propertyCard.Controls.Add(properties);propertyCard.Controls.Add(Title("PROPRIEDADES DO BLOCO"));
editor.Controls.Add(propertyCard,0,2);

var tokens=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(8,4,8,5),WrapContents=true,AutoScroll=true,BackColor=Theme.Surface};
// Each button inserts its literal placeholder text at the caret of the content box, through
// InsertToken.
foreach(var token in new[]{"{EMPRESA}","{EMPRESA_NIF}","{DOCUMENTO}","{MESA}","{CONTA}","{DATA}","{CLIENTE}","{NIF}","{TOTAL}","{VALOR_EXTENSO}","{PAGO}","{ENTREGUE}","{RECEBIDO}","{TROCO}"})
{
var button=Theme.Button(token,Theme.NavySoft,30);button.AutoSize=true;button.Font=new Font("Consolas",8.5f);button.Click+=(_,_)=>InsertToken(token);tokens.Controls.Add(button);
}
var tokenCard=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Surface};tokenCard.Controls.Add(tokens);tokenCard.Controls.Add(Title("CAMPOS DINÂMICOS"));
editor.Controls.Add(tokenCard,0,3);
return editor;
}

Control BuildPreview()
{
var container=new TableLayoutPanel{Dock=DockStyle.Fill,RowCount=2,ColumnCount=1,Margin=new Padding(10,0,0,0),BackColor=Theme.Surface};
container.RowStyles.Add(new RowStyle(SizeType.Absolute,58));container.RowStyles.Add(new RowStyle(SizeType.Percent,100));
var paper=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(12,8,12,8)};
paper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,55));paper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,45));
paper.Controls.Add(new Label{Dock=DockStyle.Fill,Text="PRÉ-VISUALIZAÇÃO DO PAPEL",TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI Semibold",11),ForeColor=Theme.Text},0,0);
_paperWidth.DisplayMember=nameof(PaperChoice.Label);_paperWidth.Items.AddRange(new object[]{new PaperChoice(52),new PaperChoice(72),new PaperChoice(78),new PaperChoice(80)});_paperWidth.Dock=DockStyle.Fill;
// Selecting here happens before BindEvents, so no handler runs. A width that is not in the list,
// such as 58, falls back to 80 mm, and the constructor's UpdatePreview then sets
// SelectedPaperWidthMillimeters to 80.
_paperWidth.SelectedItem=_paperWidth.Items.Cast<PaperChoice>().FirstOrDefault(choice=>choice.Millimeters==SelectedPaperWidthMillimeters);
if(_paperWidth.SelectedIndex<0)_paperWidth.SelectedItem=_paperWidth.Items.Cast<PaperChoice>().First(choice=>choice.Millimeters==80);
paper.Controls.Add(_paperWidth,1,0);
_previewHost.Controls.Add(_preview);
// Re-centres the paper whenever the preview area changes size.
_previewHost.Resize+=(_,_)=>PositionPreview();
container.Controls.Add(paper,0,0);container.Controls.Add(_previewHost,0,1);
return container;
}

void BindEvents()
{
_blocks.SelectedIndexChanged+=(_,_)=>LoadSelected();
_enabled.CheckedChanged+=(_,_)=>UpdateSelected();
_emphasized.CheckedChanged+=(_,_)=>UpdateSelected();
_alignment.SelectedIndexChanged+=(_,_)=>UpdateSelected();
_content.TextChanged+=(_,_)=>UpdateSelected();
_paperWidth.SelectedIndexChanged+=(_,_)=>
{
if(_paperWidth.SelectedItem is PaperChoice choice)SelectedPaperWidthMillimeters=choice.Millimeters;
UpdatePreview();
};
}

/// <summary>
/// The block kind decides which controls are editable. Protected kinds cannot be switched off,
/// emphasis applies only to Text, Pair and Total, content only to Text and Pair, and alignment only
/// to Text. With nothing selected, every control is disabled and cleared.
/// </summary>
void LoadSelected()
{
_loadingSelection=true;
var element=SelectedElement();
var protectedElement=element!=null&&TextTicketLayout.IsProtected(element.Kind);
_enabled.Enabled=element!=null&&!protectedElement;
_emphasized.Enabled=element!=null&&element.Kind is "Text" or "Pair" or "Total";
_content.Enabled=element!=null&&element.Kind is "Text" or "Pair";
_alignment.Enabled=element!=null&&element.Kind=="Text";
_enabled.Checked=element?.Enabled??false;_emphasized.Checked=element?.Emphasized??false;
_content.Text=element?.Text??string.Empty;
// The alignment is matched ignoring case. A null or unknown value shows the first choice, Left,
// but the element keeps its value until some control is edited.
_alignment.SelectedItem=_alignment.Items.Cast<Choice>().FirstOrDefault(choice=>choice.Value.Equals(element?.Alignment,StringComparison.OrdinalIgnoreCase));
if(_alignment.SelectedIndex<0)_alignment.SelectedIndex=0;
_loadingSelection=false;
}

void UpdateSelected()
{
// Any single control change writes all four control values back to the selected element. A
// protected kind is forced to stay enabled even if the checkbox reads unchecked.
if(_loadingSelection)return;
var element=SelectedElement();if(element==null)return;
element.Enabled=TextTicketLayout.IsProtected(element.Kind)||_enabled.Checked;
element.Emphasized=_emphasized.Checked;
element.Text=_content.Text;
if(_alignment.SelectedItem is Choice choice)element.Alignment=choice.Value;
// Replacing the list item refreshes its display name. Reassigning the index afterwards keeps the
// edited block selected.
var selected=_blocks.SelectedIndex;
_blocks.Items[selected]=TextTicketLayout.DisplayName(element);
_blocks.SelectedIndex=selected;
UpdatePreview();
}

/// <summary>
/// Payments and Logo may appear only once; asking for another one selects the existing block
/// instead. Other kinds are inserted just after the selection, or at the end when nothing is
/// selected. For example, with block 2 selected, the new block goes to index 3 and becomes
/// selected.
/// </summary>
void AddElement(string kind,string text="")
{
var position=_elements.FindIndex(element=>element.Kind==kind);
if((kind=="Payments"||kind=="Logo")&&position>=0)
{
_blocks.SelectedIndex=position;
return;
}
var insertAt=_blocks.SelectedIndex<0?_elements.Count:_blocks.SelectedIndex+1;
_elements.Insert(insertAt,new TextTicketElement{Kind=kind,Text=text,Alignment="Left"});
RefreshBlocks(insertAt);UpdatePreview();
}

void RemoveSelected()
{
// Protected kinds are refused with a message. After a removal the same index stays selected, or
// the new last block is selected. For example, removing index 4 of five blocks selects index 3.
var index=_blocks.SelectedIndex;if(index<0)return;
if(TextTicketLayout.IsProtected(_elements[index].Kind))
{
PosMessageBox.Show(this,"Os blocos EMPRESA LICENCIADA E NIF, ARTIGOS, RESUMO DE IMPOSTOS, TOTAL, QR CODE FISCAL e TEXTO LEGAL ZENVITOR são obrigatórios e não podem ser removidos.","Editor do talão",MessageBoxButtons.OK,MessageBoxIcon.Information);
return;
}
_elements.RemoveAt(index);RefreshBlocks(Math.Min(index,_elements.Count-1));UpdatePreview();
}

void MoveSelected(int offset)
{
// Swaps the block with its neighbour and keeps it selected. At either end the target falls outside
// 0..Count-1 and nothing happens. Protected blocks can still be moved.
var index=_blocks.SelectedIndex;var target=index+offset;if(index<0||target<0||target>=_elements.Count)return;
(_elements[index],_elements[target])=(_elements[target],_elements[index]);RefreshBlocks(target);UpdatePreview();
}

void InsertToken(string token)
{
// Works only when the content box is enabled, that is, for Text and Pair blocks. Assigning Text
// fires TextChanged, which saves the element through UpdateSelected. The caret is then placed just
// after the inserted token.
if(!_content.Enabled)return;
var position=_content.SelectionStart;
_content.Text=_content.Text.Insert(position,token);
_content.SelectionStart=position+token.Length;_content.Focus();
}

void ResetLayout()
{
// After confirmation, the list is replaced with copies of the default elements, so later edits
// never change the objects returned by DefaultElements.
if(PosMessageBox.Show(this,"Repor o desenho padrão do talão Zenvitor?","Editor do talão",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
_elements.Clear();_elements.AddRange(TextTicketLayout.DefaultElements().Select(element=>element.Copy()));RefreshBlocks(0);UpdatePreview();
}

void SaveLayout()
{
LayoutJson=TextTicketLayout.Write(_elements);DialogResult=DialogResult.OK;Close();
}

/// <summary>
/// Rebuilds every entry from _elements and then selects the clamped index. The Count check matters:
/// for an empty list the upper bound would be -1, and Math.Clamp throws when the maximum is below
/// the minimum.
/// </summary>
void RefreshBlocks(int selectedIndex)
{
_blocks.BeginUpdate();_blocks.Items.Clear();
foreach(var element in _elements)_blocks.Items.Add(TextTicketLayout.DisplayName(element));
_blocks.EndUpdate();
if(_blocks.Items.Count>0)_blocks.SelectedIndex=Math.Clamp(selectedIndex,0,_blocks.Items.Count-1);
}

void UpdatePreview()
{
// The preview is rendered from the same serialized form that SaveLayout stores, so it shows what
// applying would produce.
if(_paperWidth.SelectedItem is PaperChoice choice)SelectedPaperWidthMillimeters=choice.Millimeters;
var normalizedLayout=TextTicketLayout.Write(_elements);
_preview.PaperWidthMillimeters=SelectedPaperWidthMillimeters;
_preview.Text=TextTicketLayout.RenderPreview(normalizedLayout,SelectedPaperWidthMillimeters,_logoEnabled,_logoFilePath);
PositionPreview();
}

void PositionPreview()
{
// Paper widths map to fixed pixel widths, and any other value uses 420. The height is at least the
// visible host height minus 34, or more if the text needs it. The paper is centred but kept at
// least 16 px from the left edge. The scroll size adds 16 px margins on each side, so the whole
// paper can be scrolled into view.
var paperWidthPixels=SelectedPaperWidthMillimeters switch{52=>300,72=>380,78=>410,_=>420};
_preview.Width=paperWidthPixels;
_preview.Height=Math.Max(_previewHost.ClientSize.Height-34,_preview.RequiredHeight);
_preview.Left=Math.Max(16,(_previewHost.ClientSize.Width-paperWidthPixels)/2);
_preview.Top=16;
_previewHost.AutoScrollMinSize=new Size(paperWidthPixels+32,_preview.Height+32);
}

/// <summary>
/// The bounds check returns null instead of indexing past _elements when the list and the elements
/// are out of step, or when nothing is selected.
/// </summary>
TextTicketElement? SelectedElement()=>_blocks.SelectedIndex>=0&&_blocks.SelectedIndex<_elements.Count?_elements[_blocks.SelectedIndex]:null;

static void AddAction(TableLayoutPanel layout,string text,int column,int row,Action action,Color? color=null)
{
var button=Theme.Button(text,color??Theme.NavySoft,44);button.Dock=DockStyle.Fill;button.Font=new Font("Segoe UI Semibold",8.5f);
button.Click+=(_,_)=>action();layout.Controls.Add(button,column,row);
}

static Panel Card(string title,Control content)
{
// The content is added before the title, so the title docks at the top and the content fills what
// remains below it.
var panel=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Surface,Controls={content}};
content.Padding=new Padding(0);panel.Controls.Add(Title(title));return panel;
}

static Label Title(string text)=>new(){Dock=DockStyle.Top,Height=28,Padding=new Padding(8,4,0,0),Text=text,Font=new Font("Segoe UI Semibold",9),ForeColor=Theme.Muted,BackColor=Theme.Surface};
static Label Caption(string text)=>new(){Dock=DockStyle.Fill,Text=text,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI Semibold",8.5f),ForeColor=Theme.Muted};
sealed record Choice(string Value,string Label);
/// <summary>
/// The label is what the paper-width combo box shows, for example "80 mm".
/// </summary>
sealed record PaperChoice(int Millimeters){public string Label=>$"{Millimeters} mm";}
}
