/*
 * Drives the running main window through a scripted tour and saves a PNG of each state into the
 * output folder. RunAsync creates its own sample files under a "work" subfolder. It then sets
 * view-model properties and runs commands in a fixed sequence, pausing so bindings and layout can
 * settle before each call to Capture. Later steps depend on earlier ones: the detection step
 * copies a file that the earlier Generate call wrote, so the steps cannot be reordered freely.
 * Capture renders the window content, plus the help panel when one is shown, into an image at the
 * monitor's DPI.
 */
using System.IO;
using DocTrace.Application;
using DocTrace.Wpf.ViewModels;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace DocTrace.Wpf.Services;

/// <summary>Demo mód: végigjárja a főfeladatokat, és képernyőképet készít minden lapról (marketing /
/// súgó anyag).</summary>
public static class DemoMode
{
    /// <summary>Végigjárja a főfeladatokat, és minden lépésről képernyőképet ment a kimenő mappába.</summary>
    public static async Task RunAsync(MainWindow window, MainViewModel vm, string outDir)
    {
        // CreateDirectory does nothing when the folder already exists, so a rerun reuses both
        // outDir and its "work" subfolder, where all generated samples and stamped copies are
        // kept.
        Directory.CreateDirectory(outDir);
        string work = Path.Combine(outDir, "work");
        Directory.CreateDirectory(work);
        string docx = CreateSampleDocx(Path.Combine(work, "Belső_szabályzat.docx"));

        // The output folder and copy count are set before LoadSource, so the stamp page already
        // shows them when the first screenshot is taken.
        vm.Stamp.OutputDirectory = Path.Combine(work, "kiadott");
        vm.Stamp.CopyCount = 20;
        vm.Stamp.LoadSource(docx);
        // Nothing here waits on an explicit completion signal; each fixed pause only gives the
        // view time to react to the new state before it is captured.
        await Wait(2500);
        await Capture(window, Path.Combine(outDir, "01_pecsételés.png"));

        // This call is awaited, unlike the synchronous Execute calls below, so the stamped copies
        // are on disk before the output folder is searched for one of them.
        await vm.Stamp.GenerateCommand.ExecuteAsync(null);
        await Wait(1500);
        await Capture(window, Path.Combine(outDir, "02_pecsételés_kész.png"));

        vm.SelectedTop = vm.TopItems[2]; // Sorozatok
        await Wait(800);
        // Each name is written into RecipientName before AssignCommand runs, so the command sees
        // the current name; the loop runs once for each of the four names.
        foreach (string name in new[] { "Kovács Péter", "Nagy János", "Kiss Gábor", "Szabó Anna" })
        {
            vm.Batches.RecipientName = name;
            vm.Batches.AssignCommand.Execute(null);
        }
        await Wait(800);
        await Capture(window, Path.Combine(outDir, "03_sorozatok.png"));

        vm.SelectedTop = vm.TopItems[1]; // Profilok
        await Wait(800);
        await Capture(window, Path.Combine(outDir, "04_profilok.png"));

        // Picks a stamped copy whose file name ends in "_003.docx" from the folder written by
        // Generate; First throws InvalidOperationException if no file matches.
        var stamped = Directory.GetFiles(Path.Combine(work, "kiadott"), "*_003.docx").First();
        string unknown = Path.Combine(work, "ismeretlen_dokumentum.docx");
        File.Copy(stamped, unknown, overwrite: true);
        // The copy is opened for editing and disposed at the end of the using block, which saves
        // the removal before ExamineAsync reads the file.
        using (var doc = WordprocessingDocument.Open(unknown, true))
        {
            doc.DeletePart(doc.CustomFilePropertiesPart); // „bélyegző nélküli” másolat
        }
        vm.SelectedTop = vm.TopItems[3]; // Azonosítás
        // The examination is awaited on the altered copy, and the pause that follows gives the
        // page time to show the result before capture.
        await vm.Detection.ExamineAsync(unknown);
        await Wait(2500);
        await Capture(window, Path.Combine(outDir, "05_azonosítás.png"));

        vm.SelectedBottom = vm.BottomItems[0]; // Beállítások
        await Wait(800);
        await Capture(window, Path.Combine(outDir, "06_beállítások.png"));
        // Returning to the first top item brings the stamp page back into view for the XLSX and
        // PDF captures.
        vm.SelectedTop = vm.TopItems[0];

        // XLSX és PDF forrás pecsételése.
        vm.Stamp.OutputDirectory = Path.Combine(work, "kiadott_xlsx");
        // Each source format gets its own output folder, so its stamped files stay separate from
        // the DOCX copies in "kiadott".
        vm.Stamp.LoadSource(DemoSamples.Xlsx(Path.Combine(work, "Árajánlat_Q4.xlsx")));
        await Wait(3000);
        await Capture(window, Path.Combine(outDir, "07_xlsx.png"));
        vm.Stamp.OutputDirectory = Path.Combine(work, "kiadott_pdf");
        vm.Stamp.LoadSource(DemoSamples.Pdf(Path.Combine(work, "Szerződéstervezet.pdf")));
        await Wait(3500);
        await Capture(window, Path.Combine(outDir, "08_pdf.png"));

        // Nyelvváltás angolra és németre.
        vm.Settings.SelectedLanguage = "en";
        // The language is switched through the settings view model, and the capture after the
        // pause shows the stamp page in the new language.
        await Wait(2500);
        await Capture(window, Path.Combine(outDir, "09_en_stamp.png"));
        vm.SelectedTop = vm.TopItems[3]; // Azonosítás
        await Wait(1000);
        await Capture(window, Path.Combine(outDir, "10_en_detection.png"));
        vm.Settings.SelectedLanguage = "de";
        vm.SelectedBottom = vm.BottomItems[0];
        await Wait(1200);
        await Capture(window, Path.Combine(outDir, "11_de_settings.png"));

        // A Profilok lap a további nyelveken.
        foreach (var code in new[] { "fr", "it", "sk", "pl", "es" })
        {
            // For each of the five codes, the language is set first and the page selected second,
            // then one capture is saved under that code, e.g. "12_fr_profiles.png" for "fr".
            vm.Settings.SelectedLanguage = code;
            vm.SelectedTop = vm.TopItems[1];
            await Wait(1000);
            await Capture(window, Path.Combine(outDir, $"12_{code}_profiles.png"));
        }

        // Helyi súgó és névjegy.
        vm.Settings.SelectedLanguage = "hu";
        vm.SelectedTop = vm.TopItems[0];
        await Wait(1200);
        // ToggleHelp is called here and again after the last capture, so the help panel ends in
        // the state it had before this block; in between, Capture adds the panel to each image
        // when Help's content is a FrameworkElement.
        window.ToggleHelp();
        await Wait(1200);
        await Capture(window, Path.Combine(outDir, "13_hu_help_stamp.png"));
        vm.SelectedTop = vm.TopItems[2];
        await Wait(1200);
        await Capture(window, Path.Combine(outDir, "14_hu_help_batches.png"));
        vm.SelectedBottom = vm.BottomItems[1];
        await Wait(1200);
        await Capture(window, Path.Combine(outDir, "15_hu_about.png"));
        vm.Settings.SelectedLanguage = "en";
        vm.SelectedTop = vm.TopItems[3];
        await Wait(1500);
        await Capture(window, Path.Combine(outDir, "16_en_help_detection.png"));
        vm.Settings.SelectedLanguage = "de";
        vm.SelectedBottom = vm.BottomItems[1];
        await Wait(1500);
        await Capture(window, Path.Combine(outDir, "17_de_about.png"));
        window.ToggleHelp();
        // The closing steps restore Hungarian and the first top item, leaving the window on the
        // stamp page after the tour.
        vm.Settings.SelectedLanguage = "hu";
        vm.SelectedTop = vm.TopItems[0];
    }

    private static Task Wait(int ms) => Task.Delay(ms);

    private static async Task Capture(System.Windows.Window w, string path)
    {
        // Awaiting an empty action queued at ApplicationIdle priority lets pending layout and
        // render work run first, so the frame reflects the property changes just made.
        await w.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // The window's Content must be a FrameworkElement; its ActualWidth and ActualHeight, in
        // device-independent units, set the base capture area.
        var frame = (System.Windows.FrameworkElement)w.Content!;
        var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(w);
        var rect = new System.Windows.Rect(0, 0, frame.ActualWidth, frame.ActualHeight);
        System.Windows.Rect? helpRect = null;
        if ((w as MainWindow)?.Help?.Content is System.Windows.FrameworkElement help)
        {
            // PointToScreen returns physical pixels, so the offset between the panel's and the
            // content's screen origins is divided by the DPI scale; at scale 1.5, a panel 1500 px
            // to the right sits at X = 1000.
            var p = frame.PointToScreen(new System.Windows.Point(0, 0));
            var ph = help.PointToScreen(new System.Windows.Point(0, 0));
            helpRect = new System.Windows.Rect((ph.X - p.X) / dpi.DpiScaleX, (ph.Y - p.Y) / dpi.DpiScaleY, help.ActualWidth, help.ActualHeight);
            rect.Union(helpRect.Value);   // a panel teljes tartalma kerüljön a keretbe
        }
        // The bitmap size is the union rectangle scaled to pixels. A 1000×700 content area plus a
        // 360-wide panel at X = 1000 gives 1360×700, which becomes 2040×1050 pixels at scale 1.5.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)(rect.Width * dpi.DpiScaleX), (int)(rect.Height * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, System.Windows.Media.PixelFormats.Pbgra32);
        var v = new System.Windows.Media.DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            // Shifting by -rect.X and -rect.Y makes the union's top-left corner the bitmap origin,
            // so a panel placed left of or above the content still falls inside the image.
            dc.PushTransform(new System.Windows.Media.TranslateTransform(-rect.X, -rect.Y));
            // The window background is painted first, because a VisualBrush of the content only
            // draws what the content itself renders.
            dc.DrawRectangle(w.Background, null, new System.Windows.Rect(0, 0, frame.ActualWidth, frame.ActualHeight));
            dc.DrawRectangle(new System.Windows.Media.VisualBrush(frame), null, new System.Windows.Rect(0, 0, frame.ActualWidth, frame.ActualHeight));
            if (helpRect is { } hr)
            {   // A panel saját kerete a fényképen.
                // The help area is filled white with a thin grey border, and its content is then
                // painted on top through a second VisualBrush.
                dc.DrawRectangle(System.Windows.Media.Brushes.White, new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 205, 212)), 1), hr);
                dc.DrawRectangle(new System.Windows.Media.VisualBrush((System.Windows.Media.Visual)((MainWindow)w).Help!.Content), null, hr);
            }
            dc.Pop();
        }
        // Rendering this DrawingVisual rather than the window lets both visuals be composed into
        // one image using the offset set above.
        bmp.Render(v);
        var pe = new System.Windows.Media.Imaging.PngBitmapEncoder();
        pe.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // File.Create overwrites an existing file, so a rerun replaces screenshots that have the
        // same name.
        using var fs = File.Create(path);
        pe.Save(fs);
    }

    /// <summary>
    /// Builds a single-section DOCX with a title and five body paragraphs, then returns the path it
    /// was given so the caller can pass it straight to LoadSource.
    /// </summary>
    private static string CreateSampleDocx(string path)
    {
        using var wd = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = wd.AddMainDocumentPart();
        // Page size and margin values are in twentieths of a point, as WordprocessingML specifies,
        // so a 1440 margin is 72 pt, one inch, on every side.
        main.Document = new Document(new Body(
            P("Belső szabályzat – Informatikai biztonság", bold: true, size: 34, color: "1F3864"),
            P("1. A szabályzat célja. Jelen szabályzat meghatározza a társaság informatikai eszközeinek használatára vonatkozó alapvető előírásokat, valamint a munkavállalók felelősségét."),
            P("2. Hatály. A szabályzat kiterjed a társaság valamennyi munkavállalójára, megbízottjára és a rendszerekhez hozzáférő külső partnerre."),
            P("3. Jelszókezelés. A jelszó legalább 12 karakter hosszú, és tartalmaz kis- és nagybetűt, számot, valamint különleges karaktert."),
            P("4. Adathordozók. Bizalmas adat kizárólag titkosított adathordozón tárolható, a vezető előzetes engedélyével."),
            P("5. Incidenskezelés. Biztonsági eseményt haladéktalanul jelenteni kell az informatikai biztonsági felelősnek."),
            new SectionProperties(new PageSize { Width = 11906U, Height = 16838U },
                new PageMargin { Top = 1440, Bottom = 1440, Left = 1440U, Right = 1440U })));
        // Saving writes the document part; disposing wd when the method returns closes the
        // package.
        main.Document.Save();
        return path;
    }

    internal static Paragraph P(string text, bool bold = false, int size = 22, string? color = null)
    {
        // FontSize is in half-points, so the default 22 gives 11 pt and the title's 34 gives 17
        // pt. Bold and Color are added only when asked for.
        var rpr = new RunProperties(new FontSize { Val = size.ToString() });
        if (bold) rpr.Append(new Bold());
        if (color != null) rpr.Append(new Color { Val = color });
        // Spacing After is in twentieths of a point, so 160 gives 8 pt. With the Auto rule, Line
        // counts 240ths of a line, so 300 gives 1.25 line spacing. Preserve keeps leading and
        // trailing spaces in the text.
        return new Paragraph(
            new ParagraphProperties(new SpacingBetweenLines { After = "160", Line = "300", LineRule = LineSpacingRuleValues.Auto }),
            new Run(rpr, new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
    }
}
