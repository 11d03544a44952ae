/*
 * Builds the POS main form's cart panel and keeps the shell layout, the customer display and
 * open-account recovery in step with it. RenderCart reads the current account through _service and
 * rebuilds every row control from scratch each time, first disposing the old rows and their cached
 * bitmaps. It then passes the same account to the customer display and the line display. Each row
 * action that changes the account calls the service inside Execute and then RenderCart again.
 * ReloadUiLayout resizes the regions from PosUiLayout and renders the screen again; a window
 * message the code treats as a display change closes the customer display, fits the form to its
 * screen, and queues ReloadUiLayout(false) and RefreshCustomerDisplay through BeginInvoke.
 * LocateOpenAccount lets the user pick an open account and, when its table is unavailable, runs
 * RecoverUnavailableTableAccount before ShowAccount.
 */
using Zenvitor.PosGourmet.Core.Domain; using Zenvitor.PosGourmet.Core.Services; using Zenvitor.PosGourmet.Infrastructure; using QRCoder; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Drawing.Imaging; using System.Drawing; using System.Drawing.Drawing2D; using System.Net.Http; using System.Text; using System.Text.Json; using System.Windows.Forms;namespace Zenvitor.PosGourmet.WinForms; public sealed partial class MainForm:Form,IMessageFilter {
// Encapsula a regra final do ecrã de carrinho: sem conta não cria pedido nem quantidades fictícias.
void RenderCart(){bool hasAccount=_accountId.HasValue;_cartEmpty.Visible=!hasAccount;_cartList.Visible=hasAccount;_sendButton.Enabled=hasAccount;_closeButton.Enabled=hasAccount;_newAccountButton.Enabled=hasAccount;_accountOptionsButton.Visible=hasAccount;_cartTitle.Visible=!hasAccount;_cartSubtitle.Visible=!hasAccount;_cartList.SuspendLayout();DisposeCartImages();while(_cartList.Controls.Count>0)_cartList.Controls[0].Dispose();if(!hasAccount){var pendingTable=_pendingTableId.HasValue?_service.GetTable(_pendingTableId.Value):null;_cartTitle.Text=pendingTable==null?"CONTA":$"MESA {pendingTable.Name}  •  NOVA CONTA";_cartSubtitle.Text=pendingTable==null?"Nenhuma mesa seleccionada":"A conta será criada com o primeiro artigo";_cartEmptyLabel.Text=pendingTable==null?"Seleccione uma mesa\npara começar o atendimento":"Seleccione um artigo\npara criar a conta";_totalLabel.Text="0,00 Kz";_sendButton.Text="ENVIAR PEDIDO";CartActionVisuals.Apply(_sendButton,_closeButton,_accountOptionsButton,0);_cartList.ResumeLayout();SyncCustomerDisplay(null,pendingTable);_lineDisplayController?.Show(null);return;}var account=_service.GetAccount(_accountId.Value);var table=_service.GetTable(account.TableId);_cartTitle.Text=$"MESA {table.Name}  •  CONTA #{account.Number:0000}";_cartSubtitle.Text=account.CustomerName;_accountOptionsButton.Text=$"OPÇÕES DA CONTA  ›\nMESA {table.Name}  •  CONTA #{account.Number:0000}";_accountOptionsButton.BringToFront();_sendButton.Text=account.PendingLines>0?"ENVIAR PEDIDO":"CONSULTA";_sendButton.Enabled=account.Lines.Any(x=>!x.IsRemoved);CartActionVisuals.Apply(_sendButton,_closeButton,_accountOptionsButton,account.PendingLines);foreach(var line in account.Lines.Where(x=>!x.IsRemoved)) _cartList.Controls.Add(CreateCartRow(line));if(_cartList.Controls.Count==0){var empty=Theme.Label("O carrinho está vazio.\nSeleccione um artigo ao lado.",10,FontStyle.Regular,Theme.Muted);empty.AutoSize=false;empty.Size=new Size(330,85);empty.TextAlign=ContentAlignment.MiddleCenter;_cartList.Controls.Add(empty);}_totalLabel.Text=$"{account.Total:N2} Kz";_cartList.ResumeLayout();ScrollCartToLatest();SyncCustomerDisplay(account,table);_lineDisplayController?.Show(account);} void ScrollCartToLatest(){if(_cartList.Controls.Count==0||!_cartList.IsHandleCreated)return;var latest=_cartList.Controls[_cartList.Controls.Count-1];_cartList.BeginInvoke(new Action(()=>{if(!_cartList.IsDisposed&&!latest.IsDisposed)_cartList.ScrollControlIntoView(latest);}));}
// Applies a fresh settings read and lays out the shell regions for the
// current client area before rendering the visible screen again.
void ReloadUiLayout(bool reloadSettings=true)
{
    // The store is read only when reloadSettings is true; the display-change path passes false, so
    // the cached _uiLayoutSettings are kept and only resolved again against the new ClientSize.
    if(reloadSettings)_uiLayoutSettings=new PosUiLayoutSettingsStore(_companyId).Read();
    _uiLayout=PosUiLayout.Resolve(_uiLayoutSettings,ClientSize);
    // SuspendLayout here and ResumeLayout(true) in finally turn the many size changes below into
    // one layout pass, and layout resumes even if a setter throws.
    SuspendLayout();
    try
    {
        if(_headerPanel!=null)_headerPanel.Height=_uiLayout.HeaderHeight;
        // _headerButtonBaseWidths pairs each header button with its base width; HeaderButtonWidth
        // derives the current width from it, so buttons follow the layout instead of keeping a
        // fixed width.
        foreach(var item in _headerButtonBaseWidths)
        {
            item.Key.Height=_uiLayout.HeaderButtonHeight;
            item.Key.Width=HeaderButtonWidth(item.Key,item.Value);
        }
        if(_bodyLayout!=null)
        {
            // Only column 0 (sidebar) and column 2 (cart) are set from the layout; column 1 keeps
            // its own style.
            _bodyLayout.ColumnStyles[0].Width=SidebarWidth();
            _bodyLayout.ColumnStyles[2].Width=_uiLayout.CartWidth;
        }
        // The brand label takes the sidebar width, so it lines up with column 0 of the body.
        _brandLabel.Width=SidebarWidth();
        if(_roomsPanel!=null)_roomsPanel.Padding=new Padding(_uiLayout.ScaleWidth(ProductCardHorizontalMargin,10));
        if(_roomsSession!=null)
        {
            // Before scaling, the three rows take 54+58+58=170 of the panel's 176; the second
            // figures keep the same 6-pixel gap with 44+48+48=140 of 146.
            _roomsSession.Height=_uiLayout.ScaleHeight(176,146);
            _roomsSession.RowStyles[0].Height=_uiLayout.ScaleHeight(54,44);
            _roomsSession.RowStyles[1].Height=_uiLayout.ScaleHeight(58,48);
            _roomsSession.RowStyles[2].Height=_uiLayout.ScaleHeight(58,48);
        }
        if(_workspacePanel!=null)_workspacePanel.Padding=new Padding(_uiLayout.WorkspacePadding);
        _subFamilyList.Height=_uiLayout.SubFamilyStripHeight;
        if(_cartPanel!=null)_cartPanel.Padding=new Padding(_uiLayout.ScaleWidth(18,12));
        if(_cartHead!=null)_cartHead.Height=_uiLayout.ScaleHeight(80,66);
        // Unlike the regions around it, the cart footer gets a fixed height of 212 and 12 pixels
        // of top padding.
        if(_cartFooter!=null){_cartFooter.Height=212;_cartFooter.Padding=new Padding(0,12,0,0);}
        // The toolbar callback is optional; when set, it adapts the toolbar inside the same
        // suspended layout pass.
        _syncWorkspaceToolbar?.Invoke();
    }
    finally{ResumeLayout(true);}
    // Rendering runs after ResumeLayout, so the new controls are built at their final sizes. With
    // an order context the families, sub-families, products and cart are rebuilt; otherwise the
    // tables screen is shown.
    RenderRooms();
    if(HasOrderContext){RenderFamilies();RenderSubFamilies();RenderProducts();RenderCart();}else ShowTables();
}

int SidebarWidth()=>_uiLayout.SidebarWidth;static string CurrentVersion(){return Version.TryParse(Application.ProductVersion,out var version)?(version.Build>0?version.ToString(3):version.ToString(2)):Application.ProductVersion;}
// Reads the customer display settings and opens, updates or closes the display accordingly.
void RefreshCustomerDisplay(){if(_customerDisplaySettingsManager==null)return;var settings=_customerDisplaySettingsManager.Read();if(!settings.Enabled||!_customerDisplaySettingsManager.TryResolveOperationalBounds(settings,Screen.FromControl(this).Bounds,out _)){_customerDisplay?.Close();_customerDisplay?.Dispose();_customerDisplay=null;return;}if(_customerDisplay==null||_customerDisplay.IsDisposed){_customerDisplay=new CustomerDisplayForm(settings,_customerDisplaySettingsManager,this);_customerDisplay.Show(this);}else{_customerDisplay.ApplySettings(settings,_customerDisplaySettingsManager);if(!_customerDisplay.Visible)_customerDisplay.Show(this);}_customerDisplay.SetAdvertisements(_service.Products);if(_accountId.HasValue){var account=_service.GetAccount(_accountId.Value);SyncCustomerDisplay(account,_service.GetTable(account.TableId));}else SyncCustomerDisplay(null,_pendingTableId.HasValue?_service.GetTable(_pendingTableId.Value):null);} protected override void WndProc(ref Message m){bool displayChanged=m.Msg==0x007E;if(displayChanged&&_customerDisplay!=null){_customerDisplay.TopMost=false;_customerDisplay.Close();_customerDisplay.Dispose();_customerDisplay=null;}base.WndProc(ref m);if(displayChanged&&IsHandleCreated&&!IsDisposed&&!Disposing)BeginInvoke(new Action(()=>{if(IsDisposed||Disposing)return;Bounds=Screen.FromControl(this).Bounds;ReloadUiLayout(false);RefreshCustomerDisplay();}));} void SyncCustomerDisplay(Account account,DiningTable table){if(_customerDisplay==null||_customerDisplay.IsDisposed)return;_customerDisplay.Render(account,table);}
// Creates a cart row and connects only row-local controls back to the current order.
Control CreateCartRow(OrderLine line){bool hasModifiers=line.Modifiers.Count>0;bool hasNote=!string.IsNullOrWhiteSpace(line.Notes);bool sent=line.IsSent;int height=sent?72+(hasModifiers?19:0)+(hasNote?28:0):100+(hasModifiers?28:0)+(hasNote?32:0);var row=new Panel{Width=330,Height=height,BackColor=sent?Theme.AlternateRow:Theme.Surface,Margin=new Padding(0,0,0,7),Padding=new Padding(8),BorderStyle=BorderStyle.FixedSingle};var image=new PictureBox{Location=new Point(8,7),Size=sent?new Size(48,48):new Size(0,0),SizeMode=PictureBoxSizeMode.Zoom,BackColor=Theme.Input};if(sent){image.Image=LoadCartImage(line.ImagePath,true);if(image.Image==null)image.Controls.Add(new Label{Dock=DockStyle.Fill,Text="•",TextAlign=ContentAlignment.MiddleCenter,ForeColor=Color.LightGray,Font=new Font("Segoe UI",20F)});row.Controls.Add(image);}int textLeft=sent?64:8;var description=new Label{Text=$"{line.Quantity:0.##} × {line.Description}",Location=new Point(textLeft,7),Size=new Size(sent?174:220,25),Font=new Font("Segoe UI Semibold",sent?9F:10F),ForeColor=sent?Theme.Muted:Theme.Text};string lineStatus=line.IsReversal?(line.IsSent?"ESTORNO ENVIADO":"ESTORNO"):(line.IsSent?"ENVIADA":"NOVA");var status=new Label{Text=lineStatus,Location=new Point(222,8),Size=new Size(91,20),TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI Semibold",7.5F),ForeColor=line.IsReversal?Theme.Red:(line.IsSent?Theme.Muted:Theme.Green)};int actionTop=sent?height-37:height-50;var total=new Label{Text=$"{line.Total:N2} Kz",Location=new Point(207,actionTop+6),Size=new Size(106,25),TextAlign=ContentAlignment.MiddleRight,Font=new Font("Segoe UI",sent?9F:10F,FontStyle.Bold),ForeColor=sent?Theme.Muted:Theme.Text};var remove=Theme.Button("REMOVER",Theme.Red,sent?28:34);remove.Location=new Point(sent?64:8,actionTop);remove.Size=new Size(sent?82:88,sent?28:34);remove.Font=new Font("Segoe UI Semibold",sent?7.5F:8.5F);remove.Click+=(_,_)=>RemoveCartLine(line);var removeAccount=_accountId.HasValue?_service.GetAccount(_accountId.Value):null;var removePolicy=removeAccount==null?null:_service.SalesDocumentTypes.FirstOrDefault(x=>x.Id==removeAccount.SalesDocumentTypeId);remove.Enabled=removePolicy?.CanRemoveLines??false;row.Controls.Add(description);row.Controls.Add(status);if(hasModifiers)row.Controls.Add(new Label{Text="+ "+string.Join("  •  ",line.Modifiers.Select(x=>x.Description)),Location=new Point(textLeft,31),Size=new Size(sent?249:305,sent?22:38),Font=new Font("Segoe UI",sent?7.5F:8.5F),ForeColor=Theme.Muted});if(hasNote)row.Controls.Add(new Label{Text="OBS: "+line.Notes,Location=new Point(textLeft,hasModifiers?(sent?51:61):31),Size=new Size(sent?249:305,sent?24:29),AutoEllipsis=true,Font=new Font("Segoe UI Semibold",sent?7.5F:8.5F),ForeColor=Theme.Orange});row.Controls.Add(total);row.Controls.Add(remove);if(!line.IsSent&&!line.IsReversal){var minus=SmallButton("−",Theme.NavySoft,new Point(101,actionTop));var qty=new Label{Text=line.Quantity.ToString("0.##"),Location=new Point(142,actionTop+3),Size=new Size(38,29),TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Segoe UI Semibold",10F),ForeColor=Theme.Text};var plus=SmallButton("+",Theme.NavySoft,new Point(181,actionTop));minus.Enabled=removePolicy?.CanChangeQuantity==true&&(line.Quantity>1||removePolicy.CanRemoveLines);plus.Enabled=removePolicy?.CanChangeQuantity==true;minus.Click+=(_,_)=>Execute(()=>{EnsureOpenShiftForSales();_service.ChangeQuantity(_accountId!.Value,line.Id,-1);RenderCart();});plus.Click+=(_,_)=>Execute(()=>{EnsureOpenShiftForSales();_service.ChangeQuantity(_accountId!.Value,line.Id,1);RenderCart();});row.Controls.Add(minus);row.Controls.Add(qty);row.Controls.Add(plus);total.Location=new Point(220,actionTop+6);total.Size=new Size(93,25);}
// Only new, non-reversal lines get the hand cursor and the double-click to notes; EditLineNotes
// checks the same conditions again.
if(!line.IsSent&&!line.IsReversal){row.Cursor=Cursors.Hand;row.AccessibleDescription="Duplo clique para adicionar observações ao artigo.";WireCartRowDoubleClick(row,()=>EditLineNotes(line));}
// The row height comes from its content. An unsent line with modifiers and a note is 100+28+32=160
// high, with its action buttons at 160-50=110. A sent line with only modifiers is 72+19=91 high,
// with its buttons at 91-37=54.
return row;}
// Opens the local note editor; quantity increments remain on the plus buttons,
// so double-click cannot duplicate the article by accident.
void EditLineNotes(OrderLine line)
{
    // It returns without doing anything when there is no account or the line is sent or a
    // reversal, the same rows on which the double-click is never wired.
    if(!_accountId.HasValue||line.IsSent||line.IsReversal)return;
    using var dialog=new ItemNotesDialog(line);
    // Nothing is written unless the dialog ends with OK; dialog.Notes is read only after that.
    if(ModalMask.ShowDialog(dialog,this)!=DialogResult.OK)return;
    Execute(()=>
    {
        // Every cart change calls EnsureOpenShiftForSales inside Execute before the service
        // writes.
        EnsureOpenShiftForSales();
        _service.UpdateLineNotes(_accountId!.Value,line.Id,dialog.Notes);
        // Rendering again rebuilds the row, so the new "OBS:" label appears under the description.
        RenderCart();
    });
}
/// <summary>
/// The action is wrapped in a RowDoubleClickClosure and passed to AttachDoubleClick together with
/// root, so the double-click is hooked from the row downward.
/// </summary>
static void WireCartRowDoubleClick(Control root,Action action){RowDoubleClickClosure closure=new(){action=action};closure.Attach(root);}
// Holds the row's action and hooks a double click on the row and its labels (buttons keep their own click).
sealed class RowDoubleClickClosure{public Action action=()=>{};public void Attach(Control root)=>AttachDoubleClick(root,action);}
/// <summary>
/// A sent line is never deleted. After a Yes it is reversed, which adds a line with the opposite
/// quantity: the tests expect -1 for a sent quantity of 1. An unsent line goes through RemoveLine
/// with false. Answering No returns before RenderCart and leaves the cart as it was drawn.
/// </summary>
void RemoveCartLine(OrderLine line)=>Execute(()=>{
    EnsureOpenShiftForSales();
    if(line.IsSent)
    {
        var answer=PosMessageBox.Show(this,$"O artigo «{line.Description}» já foi enviado.\n\nDeseja criar uma linha de estorno com a quantidade invertida?","Remover artigo enviado",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);
        if(answer!=DialogResult.Yes)return;
        _service.ReverseSentLine(_accountId!.Value,line.Id);
    }
    else
    {
        _service.RemoveLine(_accountId!.Value,line.Id,false);
    }
    RenderCart();
});
/// <summary>
/// The file is opened with FileShare.ReadWrite and copied into a new 48x48 bitmap, so the stream
/// and the source image are released at once. With faded, RGB is scaled by 0.55 and alpha by 0.42:
/// an opaque white pixel of 255 becomes about 140 with an alpha of about 107. Each bitmap goes into
/// _loadedCartImages, which DisposeCartImages frees at the start of every RenderCart. A blank path,
/// a missing file or any load error returns null, and the row then shows a dot placeholder.
/// </summary>
Image LoadCartImage(string path,bool faded){if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return null;try{using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);using var original=Image.FromStream(stream);var bitmap=new Bitmap(48,48);using var graphics=Graphics.FromImage(bitmap);using var attributes=new ImageAttributes();if(faded){var matrix=new ColorMatrix{Matrix00=.55F,Matrix11=.55F,Matrix22=.55F,Matrix33=.42F,Matrix44=1F};attributes.SetColorMatrix(matrix);}graphics.DrawImage(original,new Rectangle(0,0,48,48),0,0,original.Width,original.Height,GraphicsUnit.Pixel,attributes);_loadedCartImages.Add(bitmap);return bitmap;}catch{return null;}} void DisposeCartImages(){foreach(var image in _loadedCartImages)image.Dispose();_loadedCartImages.Clear();}
/// <summary>
/// The 38x34 minus and plus buttons sit at x 101 and 181, with the 38-wide quantity label at x 142
/// between them.
/// </summary>
static Button SmallButton(string text,Color color,Point location){var button=Theme.Button(text,color,34);button.Location=location;button.Size=new Size(38,34);button.Font=new Font("Segoe UI",13F,FontStyle.Bold);button.Margin=Padding.Empty;return button;}
// Refreshes the open accounts and lets the user pick one; an account whose
// table is no longer available is first recovered to another table.
void LocateOpenAccount()=>Execute(()=>{using(PosWaitOverlay.Show(this,"A actualizar contas abertas…"))_service.RefreshOperationalState();using var dialog=new OpenAccountSearchDialog(_service,null,false,_accountVisibilityScope.IsUnrestricted&&_user.Level==3?new(0,3):_accountVisibilityScope,_activeShift?.Id,_user.Level==3);if(ModalMask.ShowDialog(dialog,this)!=DialogResult.OK||dialog.SelectedAccount==null)return;
    // The account opens only when its table is available or recovery returned true; a cancelled
    // recovery returns without opening anything.
    if(!_service.HasAvailableTable(dialog.SelectedAccount.TableId)&&!RecoverUnavailableTableAccount(dialog.SelectedAccount))return;
    ShowAccount(dialog.SelectedAccount.Id,true);});
bool RecoverUnavailableTableAccount(Account account)
{
    // Recovery requires user level 3 and, when an operations manager exists, an open shift; both
    // rules throw with the text to report.
    if(_user.Level!=3)throw new InvalidOperationException("A recuperação exige nível 3.");
    if(_operationsManager!=null&&_operationsManager.ReadOpenShiftForSales(true)==null)throw new InvalidOperationException("Abra um turno antes de recuperar a conta.");
    // The candidates are all non-blocked tables across every room, each with its room name,
    // open-account count and external-account flag for the selection dialog.
    var tables=_service.Rooms.SelectMany(room=>_service.GetTables(room.Id).Where(x=>!x.Table.IsBlocked).Select(x=>(table:x.Table,room:room.Name,open:x.OpenAccounts,external:x.HasExternalAccounts))).ToList();
    // An empty list throws, and the message states that the account is kept.
    if(tables.Count==0)throw new InvalidOperationException("Não existem mesas disponíveis. Configure uma sala/mesa visível neste posto e volte às contas abertas. A conta foi preservada.");
    using var dialog=new TableSelectionDialog(tables);
    if(ModalMask.ShowDialog(dialog,this)!=DialogResult.OK||dialog.SelectedTable==null)return false;
    var target=dialog.SelectedTable;
    if(PosMessageBox.Show(this,$"Recuperar a conta #{account.Number:0000} ({account.Total:N2} Kz) da mesa ID {account.TableId} para {target.LocationName}?\n\nAs linhas, pagamentos e turno/zona serão preservados. A operação fica registada com o seu utilizador.","Recuperar conta",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return false;
    // The shift is checked again after the confirmation, because it may have closed while the
    // dialogs were open; in that case nothing is recovered.
    if(_operationsManager!=null&&_operationsManager.ReadOpenShiftForSales(true)==null)throw new InvalidOperationException("O turno foi encerrado. A recuperação não foi efectuada.");
    // account.UpdatedAt is passed along with the target table and the user's level, id and display
    // name; the recovery test reads the stored RecoveredByName back as that display name. The
    // method returns true only after the service call completes.
    using(PosWaitOverlay.Show(this,"A recuperar a conta…"))_service.RecoverAccountTable(account.Id,account.UpdatedAt,target.Id,_user.Level,_user.Id,_user.DisplayName);return true;
}
}
