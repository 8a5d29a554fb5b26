// Stands in for the Eto platform that Rhino hosts: a console platform with handlers for exactly
// the widgets the plug-in creates. A dialog prints its rows and reads its answers from standard
// input; Bitmap decodes and encodes through StbImageSharp and StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace Eto.ConsolePlatform
{
  /// <summary>The console platform; the host initializes it at start, as Rhino does its own.</summary>
  public class Platform : Eto.Platform
  {
    public override string ID => "console";
    public override bool IsDesktop => true;

    public Platform()
    {
      Add<Application.IHandler>(() => new ApplicationHandler());
      Add<Dialog.IHandler>(() => new DialogHandler());
      Add<Panel.IHandler>(() => new PanelHandler());
      Add<TableLayout.IHandler>(() => new TableLayoutHandler());
      Add<Label.IHandler>(() => new LabelHandler());
      Add<CheckBox.IHandler>(() => new CheckBoxHandler());
      Add<DropDown.IHandler>(() => new DropDownHandler());
      Add<PasswordBox.IHandler>(() => new PasswordBoxHandler());
      Add<Button.IHandler>(() => new ButtonHandler());
      Add<SystemColors.IHandler>(() => new SystemColorsHandler());
      Add<Bitmap.IHandler>(() => new BitmapHandler());
    }
  }

  /// <summary>The application the host attaches to: it runs no loop of its own.</summary>
  class ApplicationHandler : WidgetHandler<Application>, Application.IHandler
  {
    public bool QuitIsSupported => false;
    public Keys CommonModifier => Keys.Control;
    public Keys AlternateModifier => Keys.Alt;
    public string BadgeLabel { get; set; }
    public bool IsActive => true;
    public Theme Theme { get; set; }
    public void Attach(object context) { }
    /// <summary>
    /// Run returns at once, unlike Eto, where it runs the event loop until the application quits.
    /// </summary>
    public void Run() { }
    public void Quit() { }
    public void Open(string url) { }
    /// <summary>
    /// Both run the action at once on the calling thread; Eto's AsyncInvoke instead queues it for
    /// the UI thread and returns without waiting.
    /// </summary>
    public void Invoke(Action action) => action();
    public void AsyncInvoke(Action action) => action();
    public void OnMainFormChanged() { }
    public void Restart() { }
    public void RunIteration() { }
  }

  /// <summary>What every console control keeps: plain values, no native control behind them.</summary>
  abstract class ConsoleControl<TWidget, TCallback> : WidgetHandler<object, TWidget, TCallback>
    where TWidget : Widget
  {
    // Events are raised through the callback when the console changes a value.
    public override void AttachEvent(string id) { }

    public Color BackgroundColor { get; set; }
    public Size Size { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public bool Enabled { get; set; } = true;
    public bool HasFocus => false;
    public bool Visible { get; set; } = true;
    public Point Location => Point.Empty;
    public string ToolTip { get; set; }
    public Cursor Cursor { get; set; }
    public int TabIndex { get; set; }
    public bool TabStop { get; set; }
    public bool AllowDrop { get; set; }
    public bool IsMouseCaptured => false;
    public ContextMenu ContextMenu { get; set; }
    public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
    public IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
    public void Invalidate(bool invalidateChildren) { }
    public void Invalidate(Rectangle rect, bool invalidateChildren) { }
    public void SuspendLayout() { }
    public void ResumeLayout() { }
    public void Focus() { }
    public void OnPreLoad(EventArgs e) { }
    public void OnLoad(EventArgs e) { }
    public void OnLoadComplete(EventArgs e) { }
    public void OnUnLoad(EventArgs e) { }
    public void SetParent(Container oldParent, Container newParent) { }
    public void MapPlatformCommand(string systemCommand, Command command) { }
    public PointF PointFromScreen(PointF point) => point;
    public PointF PointToScreen(PointF point) => point;
    public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
    public Window GetNativeParentWindow() => null;
    /// <summary>
    /// Always empty here, unlike a real platform, which measures the control's content.
    /// </summary>
    public SizeF GetPreferredSize(SizeF availableSize) => SizeF.Empty;
    public void UpdateLayout() { }
    public bool CaptureMouse() => false;
    public void ReleaseMouseCapture() { }
    public void AddGesture(Gesture gesture) { }
    public void ClearGestures() { }
    public void RemoveGesture(Gesture gesture) { }

    // Text controls.
    public string Text { get; set; }
    public Color TextColor { get; set; }
    public Font Font { get; set; }
    public bool UseMnemonic { get; set; }
    public bool AlwaysShowMnemonic { get; set; }

    // Containers.
    public Size ClientSize { get; set; }
    public bool RecurseToChildren => true;
    public Control Content { get; set; }
    public Padding Padding { get; set; }
    public Size MinimumSize { get; set; }
  }

  class PanelHandler : ConsoleControl<Panel, Panel.ICallback>, Panel.IHandler { }

  class TableLayoutHandler : ConsoleControl<TableLayout, TableLayout.ICallback>, TableLayout.IHandler
  {
    internal Control[,] Cells = new Control[0, 0];
    public Size Spacing { get; set; }
    public void CreateControl(int cols, int rows) => Cells = new Control[cols, rows];
    /// <summary>
    /// Scale settings are not stored: the getters always give false and the setters do nothing,
    /// unlike Eto, where a scale that was set is read back.
    /// </summary>
    public bool GetColumnScale(int column) => false;
    public void SetColumnScale(int column, bool scale) { }
    public bool GetRowScale(int row) => false;
    public void SetRowScale(int row, bool scale) { }
    public void Update() { }
    public void Add(Control child, int x, int y) => Cells[x, y] = child;
    public void Move(Control child, int x, int y) { Remove(child); Cells[x, y] = child; }
    public void Remove(Control child)
    {
      for (int x = 0; x < Cells.GetLength(0); x++)
        for (int y = 0; y < Cells.GetLength(1); y++)
          if (Cells[x, y] == child) Cells[x, y] = null;
    }
  }

  class LabelHandler : ConsoleControl<Label, Label.ICallback>, Label.IHandler
  {
    public TextAlignment TextAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public WrapMode Wrap { get; set; }
    public TextTrimming Trimming { get; set; }
  }

  class CheckBoxHandler : ConsoleControl<CheckBox, CheckBox.ICallback>, CheckBox.IHandler
  {
    bool? _checked = false;
    public bool ThreeState { get; set; }
    public bool? Checked
    {
      get => _checked;
      set { if (_checked == value) return; _checked = value; Callback.OnCheckedChanged(Widget, EventArgs.Empty); }
    }
  }

  class DropDownHandler : ConsoleControl<DropDown, DropDown.ICallback>, DropDown.IHandler
  {
    int _selected = -1;
    public IEnumerable<object> DataStore { get; set; }
    public IIndirectBinding<string> ItemTextBinding { get; set; }
    public IIndirectBinding<string> ItemKeyBinding { get; set; }
    public bool ShowBorder { get; set; }
    internal List<object> Items => DataStore?.ToList() ?? new List<object>();
    internal string ItemText(int i) => i < 0 ? "(none)" : ItemTextBinding?.GetValue(Items[i]) ?? Items[i]?.ToString();

    /// <summary>An index outside the items leaves nothing selected (-1), as a toolkit does.</summary>
    public int SelectedIndex
    {
      get => _selected;
      set
      {
        int next = value >= 0 && value < Items.Count ? value : -1;
        if (next == _selected) return;
        _selected = next;
        Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
      }
    }
  }

  class PasswordBoxHandler : ConsoleControl<PasswordBox, PasswordBox.ICallback>, PasswordBox.IHandler
  {
    public bool ReadOnly { get; set; }
    public int MaxLength { get; set; }
    public char PasswordChar { get; set; } = '*';
  }

  class ButtonHandler : ConsoleControl<Button, Button.ICallback>, Button.IHandler
  {
    public Image Image { get; set; }
    public ButtonImagePosition ImagePosition { get; set; }
    public bool ImageNextToText { get; set; }
  }

  /// <summary>
  /// Fixed colours here; a desktop platform reports those of the system theme.
  /// </summary>
  class SystemColorsHandler : SystemColors.IHandler
  {
    public Color DisabledText => Colors.Gray;
    public Color ControlText => Colors.Black;
    public Color HighlightText => Colors.White;
    public Color Control => Colors.LightGrey;
    public Color ControlBackground => Colors.White;
    public Color Highlight => Colors.Blue;
    public Color WindowBackground => Colors.White;
    public Color SelectionText => Colors.White;
    public Color Selection => Colors.Blue;
    public Color LinkText => Colors.Blue;
  }

  /// <summary>
  /// A modal dialog on the console: it prints its title and rows, inputs numbered with their
  /// state, then reads lines — "N" toggles check box N or steps drop-down N, "N text" types into
  /// text box N, an empty line presses the default button, "esc" or the end of input the abort
  /// button — and prints the rows again after each change.
  /// </summary>
  class DialogHandler : ConsoleControl<Dialog, Dialog.ICallback>, Dialog.IHandler
  {
    bool _open;

    public DialogDisplayMode DisplayMode { get; set; }
    public Button DefaultButton { get; set; }
    public Button AbortButton { get; set; }
    public ToolBar ToolBar { get; set; }
    public Rectangle Bounds { get; set; }
    public new Point Location { get; set; }
    public double Opacity { get; set; } = 1;
    public string Title { get; set; }
    public Screen Screen => null;
    public MenuBar Menu { get; set; }
    public Icon Icon { get; set; }
    public bool Resizable { get; set; }
    public bool Maximizable { get; set; }
    public bool Minimizable { get; set; }
    public bool Closeable { get; set; } = true;
    public bool ShowInTaskbar { get; set; }
    public bool Topmost { get; set; }
    public WindowState WindowState { get; set; }
    public Rectangle RestoreBounds => Bounds;
    public WindowStyle WindowStyle { get; set; }
    public float LogicalPixelSize => 1;
    public bool MovableByWindowBackground { get; set; }
    public bool AutoSize { get; set; }
    public void BringToFront() { }
    public void SendToBack() { }
    public void SetOwner(Window owner) { }
    public void InsertDialogButton(bool positive, int index, Button item) { }
    public void RemoveDialogButton(bool positive, int index, Button item) { }
    /// <summary>
    /// Runs the whole console dialog before it returns an already completed task; in Eto the
    /// returned task completes only when the dialog closes.
    /// </summary>
    public Task ShowModalAsync() { ShowModal(); return Task.CompletedTask; }
    public void Close() => _open = false;

    public void ShowModal()
    {
      if (Content is DynamicLayout layout && !layout.IsCreated) layout.Create();
      _open = true;
      var inputs = Print();
      while (_open)
      {
        Console.Out.Write("> ");
        var line = ConsoleHost.ReadLine();
        Console.Out.WriteLine();
        if (line == null || line.Trim().Equals("esc", StringComparison.OrdinalIgnoreCase)) { AbortButton?.PerformClick(); break; }
        line = line.Trim();
        if (line.Length == 0) { DefaultButton?.PerformClick(); continue; }
        var parts = line.Split(' ', 2);
        if (!int.TryParse(parts[0], out int n) || n < 1 || n > inputs.Count) { Console.Out.WriteLine("Type an input's number, Enter for OK or esc to cancel."); continue; }
        var input = inputs[n - 1];
        if (!input.Enabled) { Console.Out.WriteLine($"{n} is disabled."); continue; }
        switch (input)
        {
          case CheckBox box: box.Checked = box.Checked != true; break;
          case DropDown list: list.SelectedIndex = (list.SelectedIndex + 1) % Math.Max(1, ((DropDownHandler)list.Handler).Items.Count); break;
          case TextControl text: text.Text = parts.Length > 1 ? parts[1] : ""; break;
        }
        inputs = Print();
      }
      _open = false;
    }

    /// <summary>Prints the dialog and returns its inputs in their numbered order.</summary>
    List<Control> Print()
    {
      var inputs = new List<Control>();
      Console.Out.WriteLine();
      Console.Out.WriteLine("== " + Title + " ==");
      PrintRows(Content, inputs);
      Console.Out.WriteLine($"Enter: {DefaultButton?.Text}   esc: {AbortButton?.Text}   N: change input N   N text: type into N");
      return inputs;
    }

    static void PrintRows(Control control, List<Control> inputs)
    {
      if (control is Panel panel) { PrintRows(panel.Content, inputs); return; }
      if (!(control?.Handler is TableLayoutHandler table)) return;
      for (int y = 0; y < table.Cells.GetLength(1); y++)
      {
        var cells = new List<string>();
        for (int x = 0; x < table.Cells.GetLength(0); x++)
        {
          var cell = table.Cells[x, y];
          if (cell is Panel || cell?.Handler is TableLayoutHandler)
          {
            // A nested table prints as its own rows; buttons in a row print side by side.
            if (cell.Handler is TableLayoutHandler nested && nested.Cells.Cast<Control>().All(c => c == null || c is Button))
              cells.Add(string.Join("  ", nested.Cells.Cast<Control>().OfType<Button>().Select(b => "[" + b.Text + "]")));
            else PrintRows(cell, inputs);
          }
          else if (cell != null) cells.Add(Render(cell, inputs));
        }
        if (cells.Count > 0) Console.Out.WriteLine("  " + string.Join("  ", cells));
      }
    }

    static string Render(Control c, List<Control> inputs)
    {
      string Numbered(string text)
      {
        inputs.Add(c);
        return $"{inputs.Count,2}. {text}{(c.Enabled ? "" : " (disabled)")}";
      }
      switch (c)
      {
        case Label label: return label.Text?.Replace("\n", "\n    ");
        case CheckBox box: return Numbered((box.Checked == true ? "[x] " : "[ ] ") + box.Text);
        case DropDown list: return Numbered("< " + ((DropDownHandler)list.Handler).ItemText(list.SelectedIndex) + " >");
        case PasswordBox pw: return Numbered("[" + new string('*', pw.Text?.Length ?? 0) + "]");
        case Button button: return "[" + button.Text + "]";
        default: return "";
      }
    }
  }

  /// <summary>An RGBA image in memory, decoded and encoded through the Stb libraries.</summary>
  class BitmapHandler : WidgetHandler<Bitmap>, Bitmap.IHandler
  {
    internal int W, H;
    internal byte[] Rgba;

    public Size Size => new Size(W, H);

    public void Create(string fileName) { using var s = File.OpenRead(fileName); Create(s); }

    public void Create(Stream stream)
    {
      var image = StbImageSharp.ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
      W = image.Width; H = image.Height; Rgba = image.Data;
    }

    /// <summary>
    /// Every format gets four bytes a pixel in RGBA order; the pixel format argument is ignored,
    /// whereas Eto lays the pixels out by it.
    /// </summary>
    public void Create(int width, int height, PixelFormat pixelFormat) { W = width; H = height; Rgba = new byte[width * height * 4]; }
    /// <summary>
    /// The graphics argument is ignored.
    /// </summary>
    public void Create(int width, int height, Graphics graphics) => Create(width, height, PixelFormat.Format32bppRgba);

    /// <summary>A resized copy: each target pixel averages the source pixels it covers.</summary>
    public void Create(Image image, int width, int height, ImageInterpolation interpolation)
    {
      // The interpolation argument is ignored: every resize box-averages, and the source must be a
      // bitmap of this platform or the cast throws.
      var src = (BitmapHandler)image.Handler;
      Create(width, height, PixelFormat.Format32bppRgba);
      for (int y = 0; y < height; y++)
      {
        int y0 = y * src.H / height, y1 = Math.Max(y0 + 1, (y + 1) * src.H / height);
        for (int x = 0; x < width; x++)
        {
          int x0 = x * src.W / width, x1 = Math.Max(x0 + 1, (x + 1) * src.W / width);
          for (int ch = 0; ch < 4; ch++)
          {
            int sum = 0;
            for (int sy = y0; sy < y1; sy++)
              for (int sx = x0; sx < x1; sx++) sum += src.Rgba[(sy * src.W + sx) * 4 + ch];
            Rgba[(y * width + x) * 4 + ch] = (byte)(sum / ((y1 - y0) * (x1 - x0)));
          }
        }
      }
    }

    /// <summary>PNG keeps alpha; JPEG is written from the colour channels.</summary>
    public void Save(Stream stream, ImageFormat format)
    {
      var writer = new StbImageWriteSharp.ImageWriter();
      if (format == ImageFormat.Png)
      {
        writer.WritePng(Rgba, W, H, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
        return;
      }
      // Only PNG and JPEG are written; Eto's other formats, such as BMP, GIF and TIFF, throw here.
      if (format != ImageFormat.Jpeg) throw new NotSupportedException(format + " is not written by the console platform");
      var rgb = new byte[W * H * 3];
      for (int i = 0; i < W * H; i++) { rgb[i * 3] = Rgba[i * 4]; rgb[i * 3 + 1] = Rgba[i * 4 + 1]; rgb[i * 3 + 2] = Rgba[i * 4 + 2]; }
      writer.WriteJpg(rgb, W, H, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, 90);
    }

    public void Save(string fileName, ImageFormat format) { using var s = File.Create(fileName); Save(s, format); }
    /// <summary>
    /// Cloning and locking throw here, whereas Eto copies the bitmap or a region of it and exposes
    /// its pixels; Unlock does nothing.
    /// </summary>
    public Bitmap Clone(Rectangle? rectangle = null) => throw new NotSupportedException();
    public Color GetPixel(int x, int y) { int i = (y * W + x) * 4; return Color.FromArgb(Rgba[i], Rgba[i + 1], Rgba[i + 2], Rgba[i + 3]); }
    public BitmapData Lock() => throw new NotSupportedException();
    public void Unlock(BitmapData bitmapData) { }
  }
}
