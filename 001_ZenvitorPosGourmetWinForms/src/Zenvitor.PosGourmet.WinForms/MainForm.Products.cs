/*
 * Builds the product picker of the main form: a row of virtual-filter and family buttons, a
 * sub-family row shown only while a family is chosen, and a grid of product tiles sized to fill
 * the content width. Each selection updates the filter fields and then re-renders the dependent
 * rows and the product grid. Tiles and filter buttons share one press, drag and long-press gesture
 * state, fed by control mouse events and by a message filter, that scrolls the host on drag,
 * activates on a short press and opens details on right click or long press. Product images are
 * decoded in the background into a cache keyed by full path, and each tile shows its own bitmap
 * copy, which is disposed on the next product render.
 */
using QRCoder;
using System.Drawing.Drawing2D;
using System.Text.Json;
using Zenvitor.PosGourmet.Core.Domain;
using Zenvitor.PosGourmet.Core.Services;
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

public sealed partial class MainForm : Form, IMessageFilter
{
    /// <summary>
    /// Adds a filter button that is not tied to a family; choosing it clears the family and
    /// sub-family ids, so RenderProducts searches every family and then narrows the result with
    /// ApplyVirtualProductFilter.
    /// </summary>
    private void AddVirtualProductFilterButton(string text, ProductSelectorFilter filter)
    {
        var selected = _productSelectorFilter == filter;
        var button = new FamilyFilterButton(text, selected);
        button.AccessibleName = "Filtro de artigos: " + text;
        button.AccessibleDescription = selected ? "Filtro seleccionado." : "Activa este filtro virtual de artigos.";
        WireProductCard(button, _familyList, () =>
        {
            _productSelectorFilter = filter;
            _familyId = null;
            _subFamilyId = null;
            // The families row is rebuilt so that the selected look moves to this button; the
            // sub-family row is hidden because the filter is no longer Family.
            RenderFamilies();
            RenderSubFamilies();
            RenderProducts();
        });
        _familyList.Controls.Add(button);
    }

    private void AddFamilyButton(string text, int id)
    {
        // A family only looks selected while the Family filter is active, so an id left over from
        // an earlier family choice never highlights a button under a virtual filter.
        var selected = _productSelectorFilter == ProductSelectorFilter.Family && _familyId == id;
        var button = new FamilyFilterButton(text, selected);
        WireProductCard(button, _familyList, () =>
        {
            _productSelectorFilter = ProductSelectorFilter.Family;
            _familyId = id;
            // The sub-family is reset so that a newly chosen family starts on the "all
            // sub-families" entry.
            _subFamilyId = null;
            RenderFamilies();
            RenderSubFamilies();
            RenderProducts();
        });
        _familyList.Controls.Add(button);
    }
    private void RenderSubFamilies()
    {
        _subFamilyList.SuspendLayout();
        _subFamilyList.Controls.Clear();
        // The row is cleared in every case and shown only for the Family filter with a family
        // chosen; under a virtual filter it stays empty and hidden.
        _subFamilyList.Visible = _productSelectorFilter == ProductSelectorFilter.Family && _familyId.HasValue;

        if (_productSelectorFilter == ProductSelectorFilter.Family && _familyId.HasValue)
        {
            // The null id stands for every sub-family of the family and shows as active right
            // after a family is picked, because _subFamilyId is then null.
            AddSubFamilyButton("TODAS AS SUBFAMÍLIAS", null);
            foreach (var (subFamilyId, subFamilyName) in _service.GetSubFamilies(_familyId.Value))
                AddSubFamilyButton(subFamilyName.ToUpperInvariant(), subFamilyId);
        }

        _subFamilyList.ResumeLayout();
    }

    private void AddSubFamilyButton(string text, int? id)
    {
        // Nullable comparison: null equals null, so the "all" button is the active one whenever no
        // sub-family is chosen.
        var active = _subFamilyId == id;
        var buttonHeight = _uiLayout.ScaleHeight(38, 32);
        var button = Theme.Button(text, active ? Theme.Orange : Theme.Blue, buttonHeight);
        button.AutoSize = true;
        button.MinimumSize = new Size(_uiLayout.ScaleWidth(110, 88), buttonHeight);
        button.Padding = new Padding(_uiLayout.ScaleWidth(9, 6), 0, _uiLayout.ScaleWidth(9, 6), 0);
        // The font follows the layout scale but never drops below 8 points; for example, a scale
        // of 0.8 gives 7.2, so 8 is used.
        button.Font = new Font("Segoe UI Semibold", Math.Max(8f, (float)(9 * _uiLayout.Scale)));
        WireProductCard(button, _subFamilyList, () =>
        {
            _subFamilyId = id;
            // Only the sub-family row and the products are rebuilt; the family row keeps its
            // current state.
            RenderSubFamilies();
            RenderProducts();
        });
        _subFamilyList.Controls.Add(button);
    }
    private void RenderProducts()
    {
        // Any gesture in progress is dropped first, because the tile or button holding it is about
        // to be disposed and its activate delegate would otherwise still run on mouse-up.
        CancelProductGesture();
        // The generation number lets image loads started for tiles of an earlier render recognise
        // that they are stale and do nothing.
        var renderGeneration = ++_productRenderGeneration;
        _content.SuspendLayout();
        // Disposing a child control also removes it from its parent's collection, so this loop
        // always takes index 0 until the panel is empty.
        while (_content.Controls.Count > 0)
            _content.Controls[0].Dispose();
        // The per-tile bitmap copies of the old tiles are released only after their picture boxes
        // are gone.
        DisposeProductImages();
        _content.AutoScrollPosition = Point.Empty;

        // Family and sub-family ids narrow the search only under the Family filter; the virtual
        // filters search across all families.
        var familyId = _productSelectorFilter == ProductSelectorFilter.Family ? _familyId : null;
        var subFamilyId = _productSelectorFilter == ProductSelectorFilter.Family ? _subFamilyId : null;
        var products = ApplyVirtualProductFilter(
            _service.SearchProducts(_search.Text, familyId, subFamilyId, CanIgnoreStockForCurrentOrder()),
            _productSelectorFilter);
        foreach (var product in products)
            _content.Controls.Add(CreateProductCard(product, renderGeneration));

        if (_content.Controls.Count == 0)
        {
            // The empty-result label does not carry the card control name, so ResizeContentCards
            // leaves its width alone.
            var empty = Theme.Label("Nenhum artigo encontrado.", 11, color: Theme.Muted);
            empty.Margin = new Padding(16, 30, 0, 0);
            _content.Controls.Add(empty);
        }

        // Layout runs before the cards are resized, because the card width depends on whether the
        // vertical scrollbar appeared once the cards were added.
        _content.ResumeLayout(true);
        _content.PerformLayout();
        ResizeContentCards();
        _content.Invalidate(true);
    }

    /// <summary>
    /// Keeps only highlighted or only favourite products; any other filter value, Family included,
    /// returns every product. The result is always materialised into a list.
    /// </summary>
    internal static IReadOnlyList<Product> ApplyVirtualProductFilter(IEnumerable<Product> products, ProductSelectorFilter filter)
        => filter switch
        {
            ProductSelectorFilter.Highlighted => products.Where(product => product.IsHighlighted).ToList(),
            ProductSelectorFilter.Favorites => products.Where(product => product.IsFavorite).ToList(),
            _ => products.ToList()
        };

    private Control CreateProductCard(Product product, int renderGeneration)
    {
        // The card geometry stacks header, image and name from the top and anchors the price to
        // the bottom. The name takes whatever space lies between the image and the price, with a
        // minimum height of 26.
        var cardWidth = CalculateProductCardWidth();
        var innerPadding = _uiLayout.ScaleWidth(10, 8);
        var pictureWidth = Math.Max(96, cardWidth - (innerPadding * 2));
        var topMargin = _uiLayout.ScaleHeight(6, 4);
        var headerHeight = _uiLayout.ScaleHeight(20, 16);
        var imageTop = _uiLayout.ScaleHeight(28, 22);
        var imageHeight = _uiLayout.ProductImageHeight;
        var nameTop = imageTop + imageHeight + _uiLayout.ScaleHeight(5, 4);
        var priceHeight = _uiLayout.ScaleHeight(26, 22);
        // The price top is measured up from the card bottom, so a taller card gives the name more
        // room rather than moving the price.
        var priceTop = _uiLayout.ProductCardHeight - priceHeight - _uiLayout.ScaleHeight(6, 4);
        var nameHeight = Math.Max(26, priceTop - nameTop - 2);
        var codeWidth = _uiLayout.ScaleWidth(69, 50);

        var card = new ProductTile
        {
            Name = ProductCardControlName,
            Width = cardWidth,
            Height = _uiLayout.ProductCardHeight,
            BackColor = Theme.Surface,
            Margin = new Padding(_uiLayout.ScaleWidth(7, 5)),
            Padding = new Padding(_uiLayout.ScaleWidth(12, 8)),
            BorderStyle = BorderStyle.FixedSingle,
            Cursor = Cursors.Hand,
            Tag = product.Id
        };

        var family = new Label
        {
            Text = string.IsNullOrWhiteSpace(product.SubFamilyName) ? product.FamilyName.ToUpperInvariant() : product.SubFamilyName.ToUpperInvariant(),
            Location = new Point(innerPadding, topMargin),
            Size = new Size(Math.Max(42, cardWidth - codeWidth - (innerPadding * 3)), headerHeight),
            AutoEllipsis = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI Semibold", Math.Max(7.5f, (float)(8 * _uiLayout.Scale))),
            ForeColor = Theme.Orange
        };
        var sku = new Label
        {
            Text = product.Code,
            Location = new Point(cardWidth - codeWidth - innerPadding, topMargin),
            Size = new Size(codeWidth, headerHeight),
            AutoEllipsis = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            TextAlign = ContentAlignment.MiddleRight,
            Font = new Font("Segoe UI Semibold", Math.Max(7.5f, (float)(8 * _uiLayout.Scale))),
            ForeColor = Theme.Muted
        };
        var picture = new PictureBox
        {
            Location = new Point(innerPadding, imageTop),
            Size = new Size(pictureWidth, imageHeight),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Theme.Input
        };
        // A cached image is shown at once; otherwise the tile shows a loading placeholder while
        // the image is fetched in the background.
        if (!TryUseCachedProductImage(picture, product.ImagePath))
        {
            ShowProductImagePlaceholder(picture, "A CARREGAR…");
            BeginLoadProductImage(picture, product.ImagePath, renderGeneration);
        }
        var name = new Label
        {
            Text = product.Name,
            Location = new Point(innerPadding, nameTop),
            Size = new Size(pictureWidth, nameHeight),
            AutoEllipsis = true,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            TextAlign = ContentAlignment.TopLeft,
            Font = new Font("Segoe UI Semibold", Math.Max(8.5f, (float)(10.5 * _uiLayout.Scale))),
            ForeColor = Theme.Text
        };
        var price = new Label
        {
            Text = $"{product.GrossPrice:N2} Kz",
            Location = new Point(innerPadding, priceTop),
            Size = new Size(pictureWidth, priceHeight),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
            TextAlign = ContentAlignment.BottomLeft,
            Font = new Font("Segoe UI", Math.Max(9f, (float)(11 * _uiLayout.Scale)), FontStyle.Bold),
            ForeColor = Theme.Text
        };
        card.Controls.AddRange(new Control[] { family, picture, name, sku, price });
        // Right click and long press open the product details only when a product manager exists;
        // without one a tile can only add the product.
        if (_productManager is not null)
        {
            card.AccessibleDescription = "Clique para adicionar. Botão direito ou toque contínuo para abrir a ficha.";
            WireProductCard(card, _content, () => AddProductFromTile(product), () => OpenProductDetails(product));
        }
        else
            WireProductCard(card, _content, () => AddProductFromTile(product));
        return card;
    }

    /// <summary>
    /// Fits as many columns of at least the minimum width as the space allows, then spreads the
    /// leftover width across them. For example, with 1000 px available, a 200 px minimum and a 14
    /// px margin, there are 1000 / 214 = 4 columns, each 250 − 14 = 236 px wide.
    /// </summary>
    private int CalculateProductCardWidth()
    {
        // The scrollbar width is reserved only while the scrollbar is visible, which is why
        // RenderProducts lays out before resizing.
        var reserveVerticalScrollbar = _content.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0;
        var available = _content.ClientSize.Width - _content.Padding.Horizontal - reserveVerticalScrollbar - 2;
        var minimumWidth = _uiLayout.ProductCardMinimumWidth;
        var horizontalMargin = _uiLayout.ScaleWidth(ProductCardHorizontalMargin, 10);
        // When not even one card plus its margin fits, the card keeps its minimum width.
        if (available <= minimumWidth + horizontalMargin)
            return minimumWidth;

        var columns = Math.Max(1, available / (minimumWidth + horizontalMargin));
        return Math.Max(minimumWidth, (available / columns) - horizontalMargin);
    }

    private bool CanIgnoreStockForCurrentOrder()
    {
        var documentType = CurrentOrderStockDocument();
        // Stock is ignored when the document type allows it or has no stock movement id (0); with
        // no document type at all, stock is enforced.
        return documentType is not null && (documentType.CanIgnoreStock || documentType.StockMovementId == 0);
    }

    /// <summary>
    /// Resolves the sales document type in a fixed order: the current account's type, then the type
    /// whose id comes from settings, then the first known type. It returns null only when no types
    /// exist. Errors at each step are swallowed, so the next fallback still runs.
    /// </summary>
    private SalesDocumentType? CurrentOrderStockDocument()
    {
        SalesDocumentType? documentType = null;
        if (_accountId is Guid accountId)
        {
            try
            {
                var account = _service.GetAccount(accountId);
                documentType = _service.SalesDocumentTypes.FirstOrDefault(x => x.Id == account.SalesDocumentTypeId);
            }
            catch
            {
            }
        }

        if (documentType is null)
        {
            var configuredId = 0;
            try
            {
                // A missing settings manager or a failed read leaves the id at 0, and the search
                // then falls back to the first type unless one has id 0.
                configuredId = _settingsManager?.Read().SalesDocumentId ?? 0;
            }
            catch
            {
            }

            documentType = _service.SalesDocumentTypes.FirstOrDefault(x => x.Id == configuredId)
                ?? _service.SalesDocumentTypes.FirstOrDefault();
        }

        return documentType;
    }

    /// <summary>
    /// Sets product and table cards to the current computed width. The flag blocks re-entry while
    /// widths are being changed.
    /// </summary>
    private void ResizeContentCards()
    {
        if (_resizingProductCards || _content.Controls.Count == 0)
            return;

        var cardWidth = CalculateProductCardWidth();
        if (cardWidth <= 0)
            return;

        _resizingProductCards = true;
        _content.SuspendLayout();
        try
        {
            foreach (Control tile in _content.Controls)
            {
                // The pattern reads as (name is product card or table card) and width differs, so
                // other controls such as the empty label are skipped.
                if (tile.Name is ProductCardControlName or TableCardControlName && tile.Width != cardWidth)
                    tile.Width = cardWidth;
            }
        }
        finally
        {
            _content.ResumeLayout(true);
            _resizingProductCards = false;
        }
    }

    private void KeepContentVerticalScrollOnly()
    {
        // Horizontal scrolling is switched off and the bar hidden, so the content panel only
        // scrolls vertically.
        _content.HorizontalScroll.Enabled = false;
        if (_content.HorizontalScroll.Visible)
            _content.HorizontalScroll.Visible = false;

    }

    /// <summary>
    /// Attaches the shared gesture handling to a control inside a scroll host. Family filter
    /// buttons also run activate from their Click event.
    /// </summary>
    private void WireProductCard(Control card, ScrollableControl scrollHost, Action activate, Action? openDetails = null)
    {
        new ProductGestureBinding(this, scrollHost, activate, openDetails).Attach(card);
        if (card is FamilyFilterButton)
            card.Click += (_, _) => activate();
    }

    private void ProductGestureMouseDown(object? sender, MouseEventArgs e, ScrollableControl scrollHost, Action activate, Action? openDetails)
    {
        // A new press always discards any earlier gesture state first.
        CancelProductGesture();

        if (e.Button == MouseButtons.Right)
        {
            // Botão direito mantém a abertura directa da ficha, sem exigir pressão prolongada.
            openDetails?.Invoke();
            return;
        }

        if (e.Button != MouseButtons.Left)
            return;

        if (sender is Control clickedCard)
        {
            // Walks up from the control that was pressed to the direct child of the scroll host,
            // which is the tile itself, and focuses it when it can take focus.
            var container = clickedCard;
            while (container.Parent is not null && !ReferenceEquals(container.Parent, scrollHost))
                container = container.Parent;

            if (container is FocusablePanel)
                container.Focus();
        }

        _productGesturePressed = true;
        _productGestureDragged = false;
        _productDetailsOpened = false;
        // The start point is kept in screen coordinates so that later moves, which may be reported
        // relative to another control, compare on the same basis.
        _productGestureStart = sender is Control source ? source.PointToScreen(e.Location) : MousePosition;
        // AutoScrollPosition is negative when scrolled, so it is negated to get the positive
        // offset that the scroll values use.
        _productGestureScrollStartX = -scrollHost.AutoScrollPosition.X;
        _productGestureScrollStartY = -scrollHost.AutoScrollPosition.Y;
        _productGestureScrollHost = scrollHost;
        _productGestureActivate = activate;
        _productGestureOpenDetails = openDetails;
        // The family list captures the mouse so that a drag keeps reaching it after the pointer
        // leaves the button. The flag lets ClearProductGesture release the capture and lets
        // PreFilterMessage consume the messages.
        if (ReferenceEquals(scrollHost, _familyList))
        {
            _familyGestureCaptured = true;
            _familyList.Capture = true;
        }

        // The long-press timer runs only when there is a details action to open.
        if (openDetails is not null)
            _productLongPressTimer.Start();
    }

    private void ProductGestureMouseMove(object? sender, MouseEventArgs e)
    {
        // The cursor position is read directly instead of e.Location, as the inline note explains.
        UpdateProductGesture(MousePosition); // Mono: under capture the event's point is relative to another control
    }

    /// <summary>
    /// Movement within 12 px of the start in both axes is still a press; once beyond that, it
    /// becomes a drag for the rest of the gesture and the long press is cancelled. Scrolling
    /// follows the pointer inversely: with a start offset of 300 and the pointer 50 px higher
    /// (deltaY −50), the target is 350, clamped to the scroll range.
    /// </summary>
    private void UpdateProductGesture(Point current)
    {
        if (!_productGesturePressed || _productGestureScrollHost is null)
            return;

        var deltaX = current.X - _productGestureStart.X;
        var deltaY = current.Y - _productGestureStart.Y;
        if (!_productGestureDragged && Math.Abs(deltaX) <= 12 && Math.Abs(deltaY) <= 12)
            return;

        if (!_productGestureDragged)
        {
            _productGestureDragged = true;
            _productLongPressTimer.Stop();
        }

        // The largest reachable offset is Maximum − LargeChange + 1, and it is floored at 0 when
        // there is nothing to scroll.
        var maximumX = Math.Max(0, _productGestureScrollHost.HorizontalScroll.Maximum - _productGestureScrollHost.HorizontalScroll.LargeChange + 1);
        var maximumY = Math.Max(0, _productGestureScrollHost.VerticalScroll.Maximum - _productGestureScrollHost.VerticalScroll.LargeChange + 1);
        var targetX = Math.Clamp(_productGestureScrollStartX - deltaX, 0, maximumX);
        var targetY = Math.Clamp(_productGestureScrollStartY - deltaY, 0, maximumY);
        _productGestureScrollHost.AutoScrollPosition = new Point(targetX, targetY);
    }

    private void ProductGestureMouseUp(object? sender, MouseEventArgs e)
    {
        // Other buttons, or a release after the gesture was already cleared (for example, by the
        // message filter), are ignored.
        if (e.Button != MouseButtons.Left || !_productGesturePressed)
            return;

        CompleteProductGesture(MousePosition);
    }

    private void CompleteProductGesture(Point current)
    {
        if (!_productGesturePressed)
            return;

        // The final pointer position is applied first, so a last movement can still turn the press
        // into a drag.
        UpdateProductGesture(current);
        _productLongPressTimer.Stop();
        // Activation happens only for a press that neither dragged nor opened details. The gesture
        // is cleared before the delegate runs, so an activate that re-renders finds no stale
        // state.
        var shouldActivate = !_productGestureDragged && !_productDetailsOpened ? _productGestureActivate : null;
        ClearProductGesture();
        shouldActivate?.Invoke();
    }

    /// <summary>
    /// Fires once per press. It opens details only if the press is still held and has not become a
    /// drag. Because ClearProductGesture resets the pressed flag, the following mouse-up does
    /// nothing.
    /// </summary>
    private void ProductLongPressTimerTick(object? sender, EventArgs e)
    {
        _productLongPressTimer.Stop();
        if (!_productGesturePressed || _productGestureDragged || _productGestureOpenDetails is null)
            return;

        // _productDetailsOpened is not reset by ClearProductGesture; it is reset on the next
        // mouse-down.
        _productDetailsOpened = true;
        var openDetails = _productGestureOpenDetails;
        ClearProductGesture();
        openDetails();
    }

    private void CancelProductGesture()
    {
        _productLongPressTimer.Stop();
        ClearProductGesture();
    }

    private void ClearProductGesture()
    {
        // Mouse capture is released only when this gesture took it, so tile gestures never touch
        // the family list's capture.
        if (_familyGestureCaptured)
        {
            _familyGestureCaptured = false;
            _familyList.Capture = false;
        }

        _productGesturePressed = false;
        _productGestureDragged = false;
        _productGestureScrollHost = null;
        _productGestureActivate = null;
        _productGestureOpenDetails = null;
    }

    /// <summary>
    /// Captura global de mouse do cartão de família: intercepta o movimento/mouse-up antes
    /// de o controlo onde o cursor caiu processar a mensagem, evitando que os filhos
    /// (rótulo, PictureBox da imagem e placeholder) sequestrem o gesto.
    /// </summary>
    public bool PreFilterMessage(ref Message message)
    {
        // Outside a pressed gesture every message passes through untouched.
        if (!_productGesturePressed)
            return false;

        // The capture flag is read before handling, because CompleteProductGesture clears it.
        var capture = _familyGestureCaptured;
        switch (message.Msg)
        {
            case WmMouseMove:
            case WmPointerUpdate:
                UpdateProductGesture(GetMessageScreenPoint(message));
                break;

            case WmLeftButtonUp:
            case WmPointerUp:
                CompleteProductGesture(GetMessageScreenPoint(message));
                break;

            default:
                return false;
        }

        // Messages are consumed only for family-list gestures. For tiles they continue to the
        // control, where ProductGestureMouseUp then finds the gesture already cleared and returns.
        return capture;
    }

    private static Point GetMessageScreenPoint(Message message)
    {
        // The low and high 16 bits of lParam hold X and Y. Casting to short keeps negative
        // coordinates, such as those on a monitor left of the primary one.
        var lParam = message.LParam.ToInt64();
        var clientPoint = new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));
        // Pointer messages carry screen coordinates in lParam, so those coordinates are used
        // directly; mouse messages use the cursor position instead.
        return message.Msg is WmPointerUpdate or WmPointerUp
            ? clientPoint
            : MousePosition; // the cursor itself: Mono gives a captured window's messages another control's client point
    }
    /// <summary>
    /// Looks up the cache by full path and gives the picture its own copy. The copy is tracked in
    /// _loadedProductImages so that the next render disposes it. Any failure, such as an invalid
    /// path, reports a cache miss.
    /// </summary>
    private bool TryUseCachedProductImage(PictureBox picture, string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            var fullPath = Path.GetFullPath(path);
            lock (_productImageCacheGate)
            {
                if (!_productImageCache.TryGetValue(fullPath, out var cached))
                    return false;

                // Cada cartão recebe uma cópia independente do objeto armazenado em cache.
                var bitmap = new Bitmap(cached);
                _loadedProductImages.Add(bitmap);
                picture.Image = bitmap;
                return true;
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Loads an image off the UI thread, with the semaphore limiting how many loads run at once.
    /// The continuation hands the result back to the UI thread through BeginInvoke. A missing path
    /// or file shows the no-image placeholder straight away.
    /// </summary>
    private void BeginLoadProductImage(PictureBox picture, string? path, int renderGeneration)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            ShowProductImagePlaceholder(picture, "SEM IMAGEM");
            return;
        }

        Task.Run(async () =>
        {
            await _productImageSlots.WaitAsync(_productImageCancellation.Token).ConfigureAwait(false);
            try
            {
                return EnsureProductImageCached(path);
            }
            finally
            {
                _productImageSlots.Release();
            }
        }, _productImageCancellation.Token).ContinueWith(task =>
        {
            // A failed or cancelled load, or one that found no image, leaves the loading
            // placeholder in place.
            if (task.IsCanceled || task.IsFaulted || task.Result is null || IsDisposed || !IsHandleCreated)
                return;

            try
            {
                BeginInvoke(() =>
                {
                    // A different generation means RenderProducts has run again and this picture
                    // belongs to discarded tiles.
                    if (IsDisposed || picture.IsDisposed || renderGeneration != _productRenderGeneration)
                        return;
                    // The image is taken through the cache lookup so that the tile gets its own
                    // copy rather than the shared cached bitmap.
                    if (!TryUseCachedProductImage(picture, path))
                        return;

                    DisposeProductImagePlaceholder(picture);
                });
            }
            catch (InvalidOperationException)
            {
                // A janela foi encerrada entre a verificação e o BeginInvoke.
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Checks the cache, decodes outside the lock so that slow reads do not block other lookups,
    /// then checks again inside the lock. If another load stored the same path first, the duplicate
    /// is disposed and the stored bitmap is returned.
    /// </summary>
    private Image? EnsureProductImageCached(string path)
    {
        var fullPath = Path.GetFullPath(path);
        lock (_productImageCacheGate)
        {
            if (_productImageCache.TryGetValue(fullPath, out var cached))
                return cached;
        }

        try
        {
            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var source = Image.FromStream(stream);
            // Copying into a new Bitmap lets the stream and the decoded source be closed; an image
            // made by Image.FromStream needs its stream to stay open.
            var clone = new Bitmap(source);
            lock (_productImageCacheGate)
            {
                if (_productImageCache.TryGetValue(fullPath, out var cached))
                {
                    clone.Dispose();
                    return cached;
                }

                _productImageCache[fullPath] = clone;
                return clone;
            }
        }
        catch
        {
            // Any read or decode error yields null, which the caller treats as a failed load.
            return null;
        }
    }

    private static void ShowProductImagePlaceholder(PictureBox picture, string text)
    {
        // Any existing placeholder is removed first, so a picture never holds two placeholder
        // labels.
        DisposeProductImagePlaceholder(picture);
        picture.Controls.Add(new Label
        {
            Name = "ProductImagePlaceholder",
            Dock = DockStyle.Fill,
            Text = text,
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Theme.Muted,
            Font = new Font("Segoe UI", 8)
        });
    }

    private static void DisposeProductImagePlaceholder(PictureBox picture)
    {
        // The matches are copied to a list before removal so that the Controls collection is not
        // modified while it is being enumerated.
        foreach (var placeholder in picture.Controls.Cast<Control>()
            .Where(x => x.Name == "ProductImagePlaceholder")
            .ToList())
        {
            picture.Controls.Remove(placeholder);
            placeholder.Dispose();
        }
    }

    /// <summary>
    /// Releases only the per-tile copies; the shared cache keeps its bitmaps for later renders.
    /// </summary>
    private void DisposeProductImages()
    {
        foreach (var image in _loadedProductImages)
            image.Dispose();
        _loadedProductImages.Clear();
    }

    /// <summary>
    /// Disposes every cached bitmap under the same lock that the loaders use, so no load can add to
    /// or read from the cache halfway through.
    /// </summary>
    private void DisposeProductImageCache()
    {
        lock (_productImageCacheGate)
        {
            foreach (var image in _productImageCache.Values)
                image.Dispose();
            _productImageCache.Clear();
        }
    }
}
