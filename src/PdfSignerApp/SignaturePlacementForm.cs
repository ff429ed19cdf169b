/*
 * Shows one page of a PDF as a bitmap and lets the user drag out or click a rectangle for a
 * visible signature, then gives that rectangle back in PDF points with a bottom-left origin.
 * RenderCurrentPage reads the file, renders the current page at the zoom chosen on the trackbar
 * and sets the scale factors between bitmap pixels and PDF points. The mouse handlers edit a
 * single selection rectangle in bitmap pixels, and ClampSelectionToBitmap pulls it back onto the
 * page after each gesture. The Paint handler draws that rectangle with a preview of the optional
 * image and text laid out as in the final signature. Results are written only when the select
 * button is pressed, so callers should read them only after a DialogResult of OK.
 */
using PDFtoImage;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace PdfSignerApp
{
    /// <summary>
    /// Dialog pro interaktivní výběr umístění viditelného podpisu.
    /// Uživatel vidí vykreslenou stránku PDF a tažením myší vyznačí oblast.
    /// </summary>
    public class SignaturePlacementForm : Form
    {
        /// <summary>
        /// The file is read again from this path on every render, including each page change and
        /// each zoom change.
        /// </summary>
        private readonly string _pdfPath;
        /// <summary>
        /// Zero-based page index; the public result and the page label add one.
        /// </summary>
        private int _currentPage;
        private int _pageCount;
        /// <summary>
        /// Page size in PDF points, taken from the PDF itself; the height is needed to flip between
        /// top-left bitmap and bottom-left PDF coordinates.
        /// </summary>
        private double _pdfPageWidthPt;
        private double _pdfPageHeightPt;
        /// <summary>
        /// The page currently rendered; the picture box displays this same instance, and the form
        /// disposes it when replacing it or when it is disposed.
        /// </summary>
        private Bitmap _pageBitmap;

        private readonly PictureBox pictureBox;
        private readonly Label lblPageInfo;
        private readonly Button btnPrevPage;
        private readonly Button btnNextPage;
        private readonly Button btnSelect;
        private readonly Button btnCancel;
        private readonly CheckBox chkAutoSize;
        private readonly TrackBar zoomTrackBar;
        private readonly Label lblZoom;

        /// <summary>
        /// Set by MouseDown and both cleared by MouseUp; MouseMove reads them to pick between
        /// resizing, moving and cursor feedback.
        /// </summary>
        private bool _dragging;
        private bool _resizing;
        /// <summary>
        /// Last mouse position used as the reference for drag deltas; moving updates it on each
        /// step so deltas stay incremental.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// Current selection in bitmap pixels with a top-left origin; it is converted to PDF points
        /// only in BtnSelect_Click.
        /// </summary>
        private Rectangle _selection;
        /// <summary>
        /// Size of the drawn resize handle, and also the smallest width or height the selection is
        /// clamped or resized to.
        /// </summary>
        private const int HandleSize = 10;
        /// <summary>
        /// PDF points per bitmap pixel on each axis, recomputed on every render; 1 is only a
        /// placeholder until the first render.
        /// </summary>
        private float _scaleX = 1f;
        private float _scaleY = 1f;

        /// <summary>Výsledné souřadnice PDF (body, bottom-left origin).</summary>
        public float ResultX { get; private set; }
        /// <summary>
        /// Bottom edge of the selected area, measured up from the bottom of the page in points.
        /// </summary>
        public float ResultY { get; private set; }
        public float ResultWidth { get; private set; }
        public float ResultHeight { get; private set; }

        /// <summary>Číslo stránky vybrané uživatelem (1-based).</summary>
        public int ResultPageNumber { get; private set; }

        /// <summary>
        /// The incoming PDF coordinates are applied only on the first successful render; later
        /// renders keep the rectangle the user has edited.
        /// </summary>
        private bool _firstRender = true;
        /// <summary>
        /// Initial placement in PDF points with a bottom-left origin, as passed by the caller.
        /// </summary>
        private readonly float _initX;
        private readonly float _initY;
        private readonly float _initWidth;
        private readonly float _initHeight;

        // Náhled obrázku a textu uvnitř oblasti výběru
        private readonly string _previewImagePath;
        private readonly string _previewText;
        private readonly ImageLayout _previewLayout;
        /// <summary>
        /// Loaded once in the constructor and owned by the form; null when no path was given, the
        /// file is missing or loading failed.
        /// </summary>
        private Image _previewImage;

        /// <summary>Požadovaná velikost fontu v PDF bodech (pevná, bez ohledu na rozměr boxu).</summary>
        private const float TargetFontSizePt = 7.5f;

        public SignaturePlacementForm(string pdfPath, int pageNumber, float x, float y, float width, float height,
            string imagePath = null, string previewText = "", ImageLayout layout = ImageLayout.Vlevo)
        {
            _pdfPath = pdfPath;
            // A page number of zero or less falls back to the first page; numbers above the page
            // count are clamped later in RenderCurrentPage.
            _currentPage = Math.Max(0, pageNumber - 1);
            _initX = x;
            _initY = y;
            _initWidth = width;
            _initHeight = height;
            _previewImagePath = imagePath;
            _previewText = previewText;
            _previewLayout = layout;

            // Načtení obrázku pro náhled
            if (!string.IsNullOrEmpty(_previewImagePath) && File.Exists(_previewImagePath))
            {
                // A failed load leaves the preview without an image, so layout falls back to the
                // text-only case.
                try { _previewImage = Image.FromFile(_previewImagePath); }
                catch { _previewImage = null; }
            }

            Text = "Vyberte umístění podpisu";
            Size = new Size(820, 760);
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(500, 400);
            Font = new Font("Segoe UI", 9f);

            // Informační panel nahoře
            var infoLabel = new Label
            {
                Text = "Klepnutím nebo tažením myší vyznačte umístění viditelného podpisu",
                Dock = DockStyle.Top,
                Height = 30,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                BackColor = Color.FromArgb(255, 247, 224),
                BorderStyle = BorderStyle.FixedSingle,
            };

            // Panel s PictureBoxem (scroll)
            var scrollPanel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                BackColor = Color.Gainsboro,
            };

            // AutoSize makes the picture box take the bitmap's size, so the auto-scrolling panel
            // provides scroll bars when the page is bigger than the window.
            pictureBox = new PictureBox
            {
                SizeMode = PictureBoxSizeMode.AutoSize,
                BackColor = Color.White,
                Cursor = Cursors.Cross,
            };
            pictureBox.Paint += PictureBox_Paint;
            pictureBox.MouseDown += PictureBox_MouseDown;
            pictureBox.MouseMove += PictureBox_MouseMove;
            pictureBox.MouseUp += PictureBox_MouseUp;
            scrollPanel.Controls.Add(pictureBox);

            // Spodní panel s navigací a tlačítky
            // Navigace stránek
            var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 56 };

            lblPageInfo = new Label
            {
                Text = "Stránka 1",
                Left = 12,
                Top = 18,
                Width = 100,
                AutoSize = false,
            };

            btnPrevPage = new Button { Text = "◀", Left = 116, Top = 14, Width = 32, Height = 28 };
            btnNextPage = new Button { Text = "▶", Left = 152, Top = 14, Width = 32, Height = 28 };
            btnPrevPage.Click += (_, _) => ChangePage(-1);
            btnNextPage.Click += (_, _) => ChangePage(+1);

            // Lupa (zoom trackbar)
            lblZoom = new Label { Text = "Lupa:", Left = 200, Top = 18, Width = 40, AutoSize = false };
            // The trackbar value is a zoom percentage from 50 to 200, applied on top of a 96 DPI
            // page width.
            zoomTrackBar = new TrackBar
            {
                Left = 240, Top = 10, Width = 150,
                Minimum = 50, Maximum = 200, Value = 100,
                TickFrequency = 25,
            };
            // Every zoom change re-renders the page from the file; the selection is rescaled so it
            // stays on the same spot of the page.
            zoomTrackBar.ValueChanged += (_, _) => RenderCurrentPage();

            // Checkbox pro automatickou velikost
            chkAutoSize = new CheckBox
            {
                Text = "Automatická velikost",
                Left = 400,
                Top = 18,
                Width = 160,
                Checked = true, // DŮLEŽITÉ: vychozí = auto-size
            };
            chkAutoSize.CheckedChanged += (_, _) =>
            {
                // Only switching auto-size on changes the box; switching it off keeps the current
                // size for manual editing.
                if (chkAutoSize.Checked && _pageBitmap != null)
                {
                    // uživatel zapl auto-size → nastavit optimální velikost
                    var autoSize = ComputeAutoSizePx();
                    // The top-left corner stays where it is and only the size is replaced by the
                    // computed one.
                    _selection = new Rectangle(_selection.X, _selection.Y, autoSize.Width, autoSize.Height);
                    ClampSelectionToBitmap();
                    pictureBox.Invalidate();
                }
            };

            // Tlačítka
            btnSelect = new Button { Text = "Vybrat", Width = 100, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnCancel = new Button { Text = "Zrušit", Width = 90, Height = 32, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnSelect.Click += BtnSelect_Click;
            btnCancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            bottomPanel.Controls.AddRange(new Control[]
            {
                lblPageInfo, btnPrevPage, btnNextPage,
                lblZoom, zoomTrackBar,
                chkAutoSize,
                btnSelect, btnCancel
            });

            // Umístění tlačítek vpravo — dynamicky
            bottomPanel.Resize += (_, _) =>
            {
                // Keeps the two action buttons anchored to the right edge, with 12 px margin and
                // 16 px between them.
                btnCancel.Left = bottomPanel.Width - btnCancel.Width - 12;
                btnCancel.Top = 12;
                btnSelect.Left = btnCancel.Left - btnSelect.Width - 16;
                btnSelect.Top = 12;
            };
            // Minimální šířka, aby se vše vešlo
            bottomPanel.MinimumSize = new Size(700, 56);

            // The fill panel is added first so that it takes only the space left after the top
            // label and the bottom panel are docked.
            Controls.Add(scrollPanel);
            Controls.Add(bottomPanel);
            Controls.Add(infoLabel);

            AcceptButton = btnSelect;
            CancelButton = btnCancel;

            // Runs the same button placement once more for the first layout, and performs the
            // first render only when the form loads.
            Load += (_, _) =>
            {
                // Po zobrazení přepočítat pozice tlačítek
                btnCancel.Left = bottomPanel.Width - btnCancel.Width - 12;
                btnCancel.Top = 12;
                btnSelect.Left = btnCancel.Left - btnSelect.Width - 16;
                btnSelect.Top = 12;
                RenderCurrentPage();
            };
        }

        /// <summary>
        /// Renders the current page and refreshes the scale factors, the navigation state and the
        /// selection; called on load, on page change and on zoom change.
        /// </summary>
        private void RenderCurrentPage()
        {
            try
            {
                // The whole file is loaded once per render and read from two separate memory
                // streams, one for page sizes and one for the image.
                var pdfBytes = File.ReadAllBytes(_pdfPath);

                // Získat rozměry stránky
                using (var sizesStream = new MemoryStream(pdfBytes))
                {
                    var sizes = Conversion.GetPageSizes(sizesStream);
                    _pageCount = sizes.Count;
                    // Keeps the index inside the document; with a zero page count it ends at 0,
                    // and the indexing below throws into the catch.
                    if (_currentPage >= _pageCount) _currentPage = _pageCount - 1;
                    if (_currentPage < 0) _currentPage = 0;
                    var pageSize = sizes[_currentPage];
                    _pdfPageWidthPt = pageSize.Width;  // body
                    _pdfPageHeightPt = pageSize.Height; // body
                }

                // Zoom: šířka bitmapy podle hodnoty posuvníku
                float dpiScale = zoomTrackBar.Value / 100f;
                // Example: a 595 pt wide page at zoom 100 gives 595 × 96 / 72 = 793 px; at zoom
                // 200 it gives 1586 px.
                int targetWidthPx = (int)(_pdfPageWidthPt * 96.0 / 72.0 * dpiScale); // 96 DPI × zoom

                using var pdfStream = new MemoryStream(pdfBytes);
                using var bitmap = Conversion.ToImage(
                    pdfStream,
                    _currentPage,
                    options: new RenderOptions(
                        Dpi: 300,
                        Width: targetWidthPx,
                        WithAspectRatio: true));

                // The previous bitmap is disposed before the new one takes its place in the field
                // and the picture box.
                _pageBitmap?.Dispose();
                _pageBitmap = SkBitmapToGdiBitmap(bitmap);

                // Spočítat škálování: bitmap px → PDF body
                float oldScaleX = _scaleX, oldScaleY = _scaleY;
                // Scales come from the actual bitmap size, so rounding in the rendered size is
                // accounted for; 595 pt over 793 px gives about 0.75 pt per pixel.
                _scaleX = (float)(_pdfPageWidthPt / _pageBitmap.Width);
                _scaleY = (float)(_pdfPageHeightPt / _pageBitmap.Height);

                pictureBox.Image = _pageBitmap;
                pictureBox.Size = _pageBitmap.Size;
                lblPageInfo.Text = $"Stránka {_currentPage + 1} / {_pageCount}";

                btnPrevPage.Enabled = _currentPage > 0;
                btnNextPage.Enabled = _currentPage < _pageCount - 1;

                // Inicializovat výběr z předaných souřadnic (první render)
                if (_firstRender)
                {
                    _firstRender = false;
                    InitializeSelectionFromPdfCoords();
                }
                else
                {
                    // Výběr zůstane na stejném místě stránky (v PDF bodech) i při jiné lupě
                    _selection = new Rectangle(
                        (int)Math.Round(_selection.X * oldScaleX / _scaleX),
                        (int)Math.Round(_selection.Y * oldScaleY / _scaleY),
                        (int)Math.Round(_selection.Width * oldScaleX / _scaleX),
                        (int)Math.Round(_selection.Height * oldScaleY / _scaleY));
                    // The rescale above keeps the area fixed in points: going from zoom 100 (0.75)
                    // to zoom 200 (0.375) moves X = 100 px to 100 × 0.75 / 0.375 = 200 px.
                    ClampSelectionToBitmap();
                }

                pictureBox.Invalidate();
            }
            catch (Exception ex)
            {
                // On any failure the previous bitmap, scales and selection stay as they were, and
                // the user only sees a message box.
                MessageBox.Show("Nepodařilo se vykreslit náhled PDF:\n" + ex.Message,
                    "Chyba náhledu", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Converts the renderer's SkiaSharp bitmap into a GDI+ Bitmap by encoding it as PNG in
        /// memory and decoding that with System.Drawing.
        /// </summary>
        private static Bitmap SkBitmapToGdiBitmap(SkiaSharp.SKBitmap skBitmap)
        {
            // Převod SKBitmap → PNG → GDI Bitmap (nejbezpečnější cesta)
            using var img = SkiaSharp.SKImage.FromBitmap(skBitmap);
            using var data = img.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
            using var ms = new MemoryStream(data.ToArray());
            return new Bitmap(ms);
        }

        /// <summary>
        /// Převede PDF souřadnice (body, bottom-left) na souřadnice v bitmapě (px, top-left).
        /// </summary>
        private void InitializeSelectionFromPdfCoords()
        {
            if (_pageBitmap == null) return;

            // PDF → bitmap souřadnice
            int bitmapX = (int)(_initX / _scaleX);
            // Flips Y: the top edge in PDF space is pageHeight − y − height; with 842 pt, y = 100,
            // height = 50 and scale 0.75 that is 692 / 0.75 ≈ 922 px from the top.
            int bitmapY = (int)((_pdfPageHeightPt - _initY - _initHeight) / _scaleY);
            int bitmapW = (int)(_initWidth / _scaleX);
            int bitmapH = (int)(_initHeight / _scaleY);

            // Each side is at least 20 px, so a zero or tiny incoming size still gives a visible,
            // grabbable box.
            _selection = new Rectangle(bitmapX, bitmapY, Math.Max(bitmapW, 20), Math.Max(bitmapH, 20));
            ClampSelectionToBitmap();
        }

        /// <summary>
        /// Pulls the selection back onto the bitmap: the corner must leave at least HandleSize
        /// pixels of page, and width and height are cut at the edges.
        /// </summary>
        private void ClampSelectionToBitmap()
        {
            if (_pageBitmap == null) return;
            var bounds = new Rectangle(0, 0, _pageBitmap.Width, _pageBitmap.Height);
            // Example on a 793 px wide page: X = 790 becomes 783, and the width is cut to 793 −
            // 783 = 10, the HandleSize minimum.
            int x = Math.Max(bounds.Left, Math.Min(_selection.X, bounds.Right - HandleSize));
            int y = Math.Max(bounds.Top, Math.Min(_selection.Y, bounds.Bottom - HandleSize));
            int w = Math.Min(_selection.Width, bounds.Right - x);
            int h = Math.Min(_selection.Height, bounds.Bottom - y);
            _selection = new Rectangle(x, y, Math.Max(w, HandleSize), Math.Max(h, HandleSize));
        }

        /// <summary>
        /// Ignores steps that would leave the page range, so the buttons and repeated clicks cannot
        /// pass the first or last page.
        /// </summary>
        private void ChangePage(int delta)
        {
            int newPage = _currentPage + delta;
            if (newPage < 0 || newPage >= _pageCount) return;
            _currentPage = newPage;
            RenderCurrentPage();
        }

        /// <summary>
        /// Draws the translucent fill first, then the preview, then the dashed border and the
        /// handle, so the border and handle stay on top of the preview.
        /// </summary>
        private void PictureBox_Paint(object sender, PaintEventArgs e)
        {
            if (_pageBitmap == null) return;

            // Vykreslit obdélník výběru
            using var pen = new Pen(Color.FromArgb(0, 120, 215), 2f);
            pen.DashStyle = DashStyle.Dash;
            using var brush = new SolidBrush(Color.FromArgb(30, 0, 120, 215));
            e.Graphics.FillRectangle(brush, _selection);

            // Náhled obrázku + textu uvnitř výběru
            DrawSignaturePreview(e.Graphics, _selection);

            e.Graphics.DrawRectangle(pen, _selection);

            // Handle pro resize v pravém dolním rohu
            using var handleBrush = new SolidBrush(Color.FromArgb(0, 120, 215));
            // The visible handle is centred on the bottom-right corner; the hit area in
            // IsOnResizeHandle is a different, larger square.
            var handleRect = new Rectangle(_selection.Right - HandleSize / 2, _selection.Bottom - HandleSize / 2, HandleSize, HandleSize);
            e.Graphics.FillRectangle(handleBrush, handleRect);
        }

        /// <summary>
        /// Draws the image and text preview inside the selection, splitting the box between them in
        /// the same proportions that ComputeAutoSizePx assumes.
        /// </summary>
        private void DrawSignaturePreview(Graphics g, Rectangle bounds)
        {
            if (bounds.Width < HandleSize || bounds.Height < HandleSize) return;

            bool hasImage = _previewImage != null;
            bool hasText = !string.IsNullOrWhiteSpace(_previewText);

            // Pokud není ani obrázek ani text — nic nekreslíme
            if (!hasImage && !hasText) return;

            // Nastavit klíp na oblast výběru
            var oldClip = g.Clip;
            // Clipping to the selection keeps long text or a large image from drawing outside the
            // box; the old clip is restored at the end.
            g.SetClip(bounds);

            // Text → jednotlivé řádky
            var textLines = hasText
                ? Array.FindAll(_previewText.Split('\n'), l => !string.IsNullOrWhiteSpace(l))
                : Array.Empty<string>();

            // Rozdělení boxu podle uspořádání
            Rectangle imgBox = Rectangle.Empty;
            Rectangle textBox = Rectangle.Empty;

            // With only one kind of content that content gets the whole box and the layout setting
            // is ignored; the layout applies only when both are present.
            if (hasImage && !hasText)
            {
                // Jen obrázek → vyplnit celý box
                imgBox = bounds;
            }
            else if (!hasImage && hasText)
            {
                // Jen text → vyplnit celý box
                textBox = bounds;
            }
            else // oba
            {
                switch (_previewLayout)
                {
                    case ImageLayout.Vlevo:
                        // ImageLayout.Vlevo puts the image in the left 35 % and the text from 37
                        // %; at 200 px wide the image gets 70 px and the text starts 74 px in with
                        // 126 px.
                        imgBox = new Rectangle(bounds.X, bounds.Y,
                            (int)(bounds.Width * 0.35f), bounds.Height);
                        textBox = new Rectangle(bounds.X + (int)(bounds.Width * 0.37f), bounds.Y,
                            (int)(bounds.Width * 0.63f), bounds.Height);
                        break;
                    case ImageLayout.Vpravo:
                        textBox = new Rectangle(bounds.X, bounds.Y,
                            (int)(bounds.Width * 0.63f), bounds.Height);
                        imgBox = new Rectangle(bounds.X + (int)(bounds.Width * 0.65f), bounds.Y,
                            (int)(bounds.Width * 0.35f), bounds.Height);
                        break;
                    // ImageLayout.Nahore gives the top 40 % to the image and the 60 % below it to
                    // the text; ImageLayout.Dole reverses the order.
                    case ImageLayout.Nahore:
                        imgBox = new Rectangle(bounds.X, bounds.Y,
                            bounds.Width, (int)(bounds.Height * 0.4f));
                        textBox = new Rectangle(bounds.X, imgBox.Bottom,
                            bounds.Width, (int)(bounds.Height * 0.6f));
                        break;
                    case ImageLayout.Dole:
                        textBox = new Rectangle(bounds.X, bounds.Y,
                            bounds.Width, (int)(bounds.Height * 0.6f));
                        imgBox = new Rectangle(bounds.X, textBox.Bottom,
                            bounds.Width, (int)(bounds.Height * 0.4f));
                        break;
                    // Here the text box stays empty, so the text step below is skipped even though
                    // text exists.
                    case ImageLayout.JenObrazek:
                        imgBox = bounds;
                        break;
                    // Any other layout value shows only the text, across the whole box.
                    default:
                        textBox = bounds;
                        break;
                }
            }

            // ── vykreslit obrázek (proporcionálně) ──
            if (hasImage && _previewImage != null && imgBox.Width > 2 && imgBox.Height > 2)
            {
                // Scales the image to fit inside its box and centres it: a 200 × 100 image in a 70
                // × 60 box uses ratio 0.35, giving 70 × 35 drawn 12 px down.
                float ratio = Math.Min(
                    (float)imgBox.Width / _previewImage.Width,
                    (float)imgBox.Height / _previewImage.Height);
                int dw = (int)(_previewImage.Width * ratio);
                int dh = (int)(_previewImage.Height * ratio);
                int dx = imgBox.X + (imgBox.Width - dw) / 2;
                int dy = imgBox.Y + (imgBox.Height - dh) / 2;
                g.DrawImage(_previewImage, new Rectangle(dx, dy, dw, dh));
            }

            // ── vykreslit text řádek po řádku ──
            if (hasText && textLines.Length > 0 && textBox.Width > 2 && textBox.Height > 2)
            {
                // Velikost fontu stejná jako v PDF podpisu, převedená na pixely bitmapy
                float fontSizePx = PdfSigner.ComputeFitFontSize(textBox.Height * _scaleY, textLines.Length) / _scaleY;

                // The font size comes from PdfSigner.ComputeFitFontSize, given the box height in
                // points and the line count; its result is divided by the Y scale to get pixels,
                // with at least 4 px used.
                using var font = new Font("Segoe UI", Math.Max(4f, fontSizePx), FontStyle.Regular, GraphicsUnit.Pixel);
                using var textBrush = new SolidBrush(Color.Black);
                // Lines are spaced 1.05 times the font size from the top of the text box, with a 2
                // px left indent.
                float lineH = fontSizePx * 1.05f;

                float yPos = textBox.Y;
                foreach (var line in textLines)
                {
                    g.DrawString(line, font, textBrush, textBox.X + 2, yPos);

                    // Posun o 1 řádek
                    yPos += lineH;
                }
            }

            // Obnovit klíp
            g.Clip = oldClip;
        }

        /// <summary>
        /// Zjistí, zda se bod nachází v oblasti resize handle.
        /// </summary>
        private bool IsOnResizeHandle(Point p)
        {
            // The hit area is 20 × 20 px starting 10 px inside the bottom-right corner, so it
            // reaches 10 px past the corner in both directions.
            var handleRect = new Rectangle(_selection.Right - HandleSize, _selection.Bottom - HandleSize, 20, 20);
            return handleRect.Contains(p);
        }

        /// <summary>
        /// Vypočítá optimální velikost boxu v pixelech bitmapy pro daný obsah (auto-size režim).
        /// Text má VŽDY minimálně TargetFontSizePt (7.5 pt), box je k tomu přizpůsoben.
        /// </summary>
        private Size ComputeAutoSizePx()
        {
            // Works in PDF points and converts to pixels only at the end, so the box keeps the
            // same size on the page at any zoom.
            bool hasImage = _previewImage != null;
            var textLines = !string.IsNullOrWhiteSpace(_previewText)
                ? Array.FindAll(_previewText.Split('\n'), l => !string.IsNullOrWhiteSpace(l))
                : Array.Empty<string>();
            bool hasText = textLines.Length > 0;

            // With no image and no text a 160 × 55 pt box is used, never smaller than HandleSize
            // pixels.
            if (!hasImage && !hasText)
                return new Size(Math.Max(HandleSize, (int)(160f / _scaleX)), Math.Max(HandleSize, (int)(55f / _scaleY)));

            // Přirozená velikost textu při TargetFontSizePt (7.5pt)
            float lineHPt = TargetFontSizePt * 1.3f; // ≈ 9.75 pt/řádek
            float textBlockWidthPt = 0f;
            float textBlockHeightPt = textLines.Length * lineHPt;

            // Šířka textu v PDF bodech (odhad)
            if (hasText)
            {
                // Text width is measured in screen pixels with the target font size converted to
                // pixels, then turned back into points.
                using var gfx = pictureBox.CreateGraphics();
                float fontSizePx = TargetFontSizePt / _scaleY;
                using var measFont = new Font("Segoe UI", Math.Max(4f, fontSizePx), FontStyle.Regular, GraphicsUnit.Pixel);
                float maxLineW = 0f;
                foreach (var line in textLines)
                {
                    var sz = gfx.MeasureString(line, measFont);
                    if (sz.Width > maxLineW) maxLineW = sz.Width;
                }
                // Example: a longest line of 100 px at scale 0.75 gives 100 × 0.75 + 6 = 81 pt.
                textBlockWidthPt = maxLineW * _scaleX + 6f; // +6 bod padding
            }

            // Odhadnutá velikost bloků dle layoutu
            float targetBlockWPt, targetBlockHPt;

            // An image alone is given a 45 pt height; a 2:1 image is then 90 pt wide.
            if (hasImage && !hasText)
            {
                // Jen obrázek — výchozí výška 45 pt, šířka dle poměru stran
                float imgH = 45f;
                float imgW = imgH * ((float)_previewImage.Width / _previewImage.Height);
                targetBlockWPt = imgW;
                targetBlockHPt = imgH;
            }
            else if (!hasImage && hasText)
            {
                // Jen text — přesná velikost textu
                targetBlockWPt = textBlockWidthPt;
                targetBlockHPt = textBlockHeightPt;
            }
            else // oba
            {
                float imgAspect = (float)_previewImage.Width / _previewImage.Height;

                switch (_previewLayout)
                {
                    case ImageLayout.Vlevo:
                    {
                        // The text takes 63 % of the width when the image sits at the side, so the
                        // total width is the text width divided by 0.63; 81 pt becomes about 129
                        // pt.
                        targetBlockWPt = textBlockWidthPt / 0.63f;
                        targetBlockHPt = textBlockHeightPt;
                        break;
                    }
                    case ImageLayout.Vpravo:
                    {
                        targetBlockWPt = textBlockWidthPt / 0.63f;
                        targetBlockHPt = textBlockHeightPt;
                        break;
                    }
                    case ImageLayout.Nahore:
                    case ImageLayout.Dole:
                    {
                        // The text gets 60 % of the height, and the width must fit both the text
                        // and the image scaled to the 40 % image strip.
                        targetBlockHPt = textBlockHeightPt / 0.6f;
                        targetBlockWPt = Math.Max(targetBlockHPt * 0.4f * imgAspect, textBlockWidthPt);
                        break;
                    }
                    // Other layouts, including the image-only one, are sized by the text alone.
                    default:
                        targetBlockWPt = textBlockWidthPt;
                        targetBlockHPt = textBlockHeightPt;
                        break;
                }
            }

            // Padding okolo obsahu
            targetBlockWPt = targetBlockWPt * 1.08f + 6f;
            // Adds 8 % plus 6 pt on each axis: two lines of text are 19.5 pt tall, so the box
            // becomes 19.5 × 1.08 + 6 ≈ 27 pt, about 36 px at scale 0.75.
            targetBlockHPt = targetBlockHPt * 1.08f + 6f;

            // Each side is at least 15 px, whatever the content.
            int w = Math.Max(15, (int)(targetBlockWPt / _scaleX));
            int h = Math.Max(15, (int)(targetBlockHPt / _scaleY));
            return new Size(w, h);
        }


        /// <summary>
        /// The resize handle is tested first, then moving, then creating a new box; with auto-size
        /// on, a click inside the box starts a new box instead of moving it.
        /// </summary>
        private void PictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (_pageBitmap == null) return;

            // Resize handle?
            if (IsOnResizeHandle(e.Location))
            {
                _resizing = true;
                _dragStart = e.Location;
                return;
            }

            // Dragging existing selection?
            if (_selection.Contains(e.Location) && !chkAutoSize.Checked)
            {
                // Reached only with auto-size off; the box moves in MouseMove by the deltas from
                // _dragStart.
                _dragging = true;
                _dragStart = e.Location;
                return;
            }

            // Vytvořit nový výběr
            _dragging = true;
            // Creating a box also counts as dragging, so MouseMove either rubber-bands it or moves
            // it.
            _resizing = false;
            _dragStart = e.Location;

            // With auto-size on, a click places a full-size box with its corner at the click, and
            // further dragging moves that box.
            if (chkAutoSize.Checked)
            {
                // klik → okamžitě dát optimální auto-size box
                var autoSize = ComputeAutoSizePx();
                _selection = new Rectangle(e.Location.X, e.Location.Y, autoSize.Width, autoSize.Height);
            }
            else
            {
                // A 1 × 1 box marks a selection still being drawn; MouseMove treats at most 1 × 1
                // as rubber-banding from _dragStart.
                _selection = new Rectangle(e.Location.X, e.Location.Y, 1, 1); // tažení ručně
            }
        }

        /// <summary>
        /// Resizing takes precedence over dragging; with no button held, only the cursor is updated
        /// to show what a press would do.
        /// </summary>
        private void PictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (_pageBitmap == null) return;

            if (_resizing)
            {
                // Resizing only moves the bottom-right corner, never below HandleSize; the edges
                // are not clamped until MouseUp.
                int newW = Math.Max(HandleSize, e.Location.X - _selection.X);
                int newH = Math.Max(HandleSize, e.Location.Y - _selection.Y);
                _selection = new Rectangle(_selection.X, _selection.Y, newW, newH);
                pictureBox.Invalidate();
                return;
            }

            if (_dragging)
            {
                int dx = e.Location.X - _dragStart.X;
                int dy = e.Location.Y - _dragStart.Y;

                // A box at most 1 × 1 is spanned between the press point and the mouse, so
                // dragging left or up still gives a positive size.
                if (_selection.Width <= 1 && _selection.Height <= 1)
                {
                    // Právě se rodí výběr tažením
                    int x = Math.Min(_dragStart.X, e.Location.X);
                    int y = Math.Min(_dragStart.Y, e.Location.Y);
                    int w = Math.Abs(e.Location.X - _dragStart.X);
                    int h = Math.Abs(e.Location.Y - _dragStart.Y);
                    _selection = new Rectangle(x, y, Math.Max(w, 1), Math.Max(h, 1));
                }
                else
                {
                    // Posun existujícího výběru
                    _selection = new Rectangle(
                        _selection.X + dx,
                        _selection.Y + dy,
                        _selection.Width,
                        _selection.Height);
                    // The reference point moves with the mouse so each step adds only the latest
                    // delta.
                    _dragStart = e.Location;
                }
                pictureBox.Invalidate();
                return;
            }

            // Aktualizovat kurzor
            pictureBox.Cursor = IsOnResizeHandle(e.Location) ? Cursors.SizeNWSE :
                                _selection.Contains(e.Location) ? Cursors.SizeAll : Cursors.Cross;
        }

        /// <summary>
        /// Ends any gesture and clamps the result once, so moves and resizes can pass the edges
        /// while the button is held.
        /// </summary>
        private void PictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            _dragging = false;
            _resizing = false;
            ClampSelectionToBitmap();
            pictureBox.Invalidate();
        }

        /// <summary>
        /// Converts the selection to PDF points on the current page and closes with OK; without a
        /// rendered page or with a side under 5 px it only shows a message.
        /// </summary>
        private void BtnSelect_Click(object sender, EventArgs e)
        {
            if (_pageBitmap == null || _selection.Width < 5 || _selection.Height < 5)
            {
                MessageBox.Show("Vyznačte prosím oblast pro podpis tažením myší.",
                    "Žádný výběr", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Převod bitmap px → PDF body (bottom-left origin)
            ResultX = _selection.X * _scaleX;
            // Example: top 922 px and height 67 px at scale 0.75 give a bottom edge of 989 × 0.75
            // = 741.75 pt from the top, so Y = 842 − 741.75 = 100.25 pt.
            ResultY = (float)(_pdfPageHeightPt - (_selection.Y + _selection.Height) * _scaleY);
            ResultWidth = _selection.Width * _scaleX;
            ResultHeight = _selection.Height * _scaleY;
            ResultPageNumber = _currentPage + 1;

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Disposes the rendered page and the preview image, which the form created itself, before
        /// the base class disposes its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _pageBitmap?.Dispose();
                _previewImage?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
