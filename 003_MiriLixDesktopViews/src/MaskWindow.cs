/*
 * Lets the user paint a repaint mask over an image and export it as a separate PNG. The
 * constructor loads the image at `imagePath` and takes its pixel size, rejecting images over forty
 * million pixels. It then stacks a dimmed copy of the image and an ink canvas of the same size,
 * both scaled together by a `Viewbox`. The toolbar buttons and the size slider all act on that
 * canvas's strokes and default brush. `SaveMask` renders those same strokes at the stored pixel
 * size, so stroke positions land on the matching image pixels.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiriLix.Desktop.Views;

/// <summary>
/// Simple in-process mask editor. Pure white strokes become the region to repaint.
/// </summary>
internal sealed class MaskWindow : Window
{
    /// <summary>
    /// Holds the painted strokes, shared by the toolbar actions and `SaveMask`.
    /// </summary>
    private readonly InkCanvas canvas;
    /// <summary>
    /// Pixel width and height of the source image; both the canvas and the exported bitmap use them
    /// so coordinates match one to one.
    /// </summary>
    private readonly int width;
    private readonly int height;

    public MaskWindow(Window owner, string imagePath)
    {
        Owner = owner;
        Title = "繪製遮罩 · 白色區域將重繪";
        Width = 1000;
        Height = 780;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var source = new BitmapImage();
        source.BeginInit();
        // `OnLoad` reads the whole file during `EndInit`, so the image file is not kept open
        // afterwards.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.UriSource = new Uri(imagePath);
        source.EndInit();
        source.Freeze();
        width = source.PixelWidth;
        height = source.PixelHeight;
        // The `long` cast keeps the product from overflowing `int`; for example, 8000 × 6000 =
        // 48,000,000 exceeds the limit and throws.
        if ((long)width * height > 40_000_000L)
        {
            throw new InvalidDataException("圖片過大，遮罩編輯限四千萬像素。");
        }

        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;

        var tools = new WrapPanel();
        DockPanel.SetDock(tools, Dock.Top);
        root.Children.Add(tools);
        void AddTool(string text, Action action)
        {
            var button = new Button { Content = text };
            button.Click += (_, _) => action();
            tools.Children.Add(button);
        }

        // The canvas is sized in image pixels rather than window size, so strokes are stored in
        // image coordinates while the `Viewbox` only scales the display.
        canvas = new InkCanvas
        {
            Width = width,
            Height = height,
            Background = Brushes.Transparent,
            EditingMode = InkCanvasEditingMode.Ink,
            DefaultDrawingAttributes = new DrawingAttributes
            {
                Color = Colors.White,
                Width = 32,
                Height = 32,
                FitToCurve = true,
            },
        };
        AddTool("畫筆", () => canvas.EditingMode = InkCanvasEditingMode.Ink);
        // Point erasing removes just the ink under the eraser and can split one stroke into
        // several.
        AddTool("橡皮擦", () => canvas.EditingMode = InkCanvasEditingMode.EraseByPoint);
        AddTool("復原上一筆", () =>
        {
            // Undo drops the last stroke in the collection; the count check makes it a no-op on an
            // empty canvas.
            if (canvas.Strokes.Count > 0)
            {
                canvas.Strokes.RemoveAt(canvas.Strokes.Count - 1);
            }
        });
        AddTool("清除", () => canvas.Strokes.Clear());
        var size = new Slider { Minimum = 2, Maximum = 200, Value = 32, Width = 150, Margin = new Thickness(12) };
        // Only the default drawing attributes change, so new strokes get the new size and strokes
        // already drawn keep theirs.
        size.ValueChanged += (_, _) =>
        {
            canvas.DefaultDrawingAttributes.Width = size.Value;
            canvas.DefaultDrawingAttributes.Height = size.Value;
        };
        tools.Children.Add(size);
        AddTool("保存獨立 PNG 遮罩", () =>
        {
            // An empty mask would export as all black, so saving requires at least one stroke;
            // setting `DialogResult` closes a window shown with `ShowDialog` and returns true from
            // it.
            if (canvas.Strokes.Count == 0)
            {
                MessageBox.Show(this, "請先繪製需要重繪的區域。");
                return;
            }
            DialogResult = true;
        });

        var note = new TextBlock
        {
            Text = "白色：重繪區域。黑色：保留。儲存建立獨立素材，原圖不變；AI 重繪仍需要已驗證的引擎。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
        };
        DockPanel.SetDock(note, Dock.Bottom);
        root.Children.Add(note);

        // Both layers share the pixel-sized grid, so the stretched image sits exactly under the
        // ink; the 0.65 opacity dims the photo.
        var layers = new Grid { Width = width, Height = height };
        layers.Children.Add(new Image { Source = source, Stretch = Stretch.Fill, Opacity = 0.65 });
        layers.Children.Add(canvas);
        root.Children.Add(new Viewbox { Stretch = Stretch.Uniform, Child = layers });
    }

    internal void SaveMask(string destination)
    {
        // Draws a full-size black background first, then the strokes on top, so unpainted areas
        // mean keep and painted areas mean repaint.
        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
            canvas.Strokes.Draw(dc);
        }
        // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly width ×
        // height pixels like the source.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // `CreateNew` throws if the destination already exists, so an existing file is never
        // overwritten.
        using var stream = new FileStream(destination, FileMode.CreateNew);
        encoder.Save(stream);
    }
}
