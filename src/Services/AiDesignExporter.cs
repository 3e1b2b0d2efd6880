/*
 * Exports AiSetPlan cue rows as xlsx, JSON, PNG or PDF, chosen by the target path's extension. PNG
 * and PDF both go through Render, which splits rows into page bitmaps that draw a table of text
 * cells plus a scaled design picture per row. PDF then embeds each page as a JPEG in a hand-built
 * PDF. Excel lets CueTableExcelExporter write the text table to a temporary package, then reopens
 * it as a zip to add row heights, JPEG media and a drawing that anchors each picture, before
 * moving it onto the target. The costume flag picks one of two column sets, and Headers, Values
 * and the width tables must stay aligned.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using MA2Workbench.Models;

namespace MA2Workbench.Services;

public static class AiDesignExporter
{
    /// <summary>
    /// Headers and Values must keep the same order and count: five columns with costume, six
    /// without. Render indexes widths by the same position, and its width arrays have one extra
    /// entry for the picture column.
    /// </summary>
    public static string[] Headers(bool costume) => costume ? ["服装Cue编号","变化点","适用场次","现在台上人物","设计说明"] : ["场景Cue编号","变化点","适用场次","场景名称","现在台上景物","设计说明"];
    public static string[] Values(AiSetPlan row, bool costume) => costume ? [row.Number,row.ChangePoint,row.ApplicableScenes,row.Onstage,row.Description] : [row.Number,row.ChangePoint,row.ApplicableScenes,row.Name,row.Onstage,row.Description];
    public static void Export(string path, string title, IReadOnlyList<AiSetPlan> rows, bool costume, string root)
    {
        // An empty list is rejected before any file is created or overwritten.
        if (rows.Count==0) throw new IOException("没有可导出的 Cue。");
        var extension = Path.GetExtension(path).ToLowerInvariant();
        if (extension == ".xlsx") { Excel(path, rows, costume, root); return; }
        // Each row is serialized by its runtime type, so properties of derived types are included.
        // The text is written as UTF-8 without a byte order mark.
        if (extension == ".json") { File.WriteAllText(path, JsonSerializer.Serialize(new { app="ShowNexa Design", version="1.0", title, rows=rows.Select(r=>JsonSerializer.SerializeToElement(r, r.GetType())) }, new JsonSerializerOptions { WriteIndented=true }), new UTF8Encoding(false)); return; }
        var pages = Render(title, rows, costume, root);
        if (extension == ".pdf") { Pdf(path, pages); return; }
        if (extension != ".png") throw new IOException("不支持此导出格式。");
        for (int i = 0; i < pages.Length; i++)
        {
            // The first page keeps the given name, and later pages get a two-digit suffix:
            // out.png, out_02.png, out_03.png.
            using var file = File.Create(i == 0 ? path : Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + $"_{i+1:00}.png"));
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(pages[i])); encoder.Save(file);
        }
    }
    /// <summary>
    /// Returns null for an empty reference or a missing file. OnLoad decodes fully before the
    /// stream closes, and Freeze makes the frame read-only so it can be drawn afterwards.
    /// </summary>
    static BitmapSource? Load(string root, string reference) { if (reference.Length==0) return null; var file = new CueImageAssetStore(root).FullPath(reference); if (!File.Exists(file)) return null; using var f = File.OpenRead(file); var frame = BitmapDecoder.Create(f, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0]; frame.Freeze(); return frame; }
    /// <summary>
    /// Used both to measure row heights and to draw, so measured and drawn wrapping match. The
    /// width is clamped to 1 because MaxTextWidth must be positive.
    /// </summary>
    static FormattedText Text(string text, double width, double font=17) => new FormattedText(text, CultureInfo.GetCultureInfo("zh-CN"), System.Windows.FlowDirection.LeftToRight, new Typeface("Microsoft YaHei"), font, Brushes.Black, 1) { MaxTextWidth = Math.Max(1,width), TextAlignment = System.Windows.TextAlignment.Left };
    public static BitmapSource[] Render(string title, IReadOnlyList<AiSetPlan> rows, bool costume, string root)
    {
        // Both sets sum to 1560, so every page is 1600 wide including the 20-pixel side margins.
        double[] widths = costume ? [120,235,225,235,515,230] : [120,190,210,175,240,395,230];
        var total = widths.Sum() + 40; var pages = new List<BitmapSource>(); int offset = 0;
        while (offset < rows.Count)
        {
            // Starts at 105: 55 for the title band plus the 50-pixel header row.
            var chunk = new List<(AiSetPlan Row,double Height)>(); double height = 105;
            while (offset < rows.Count)
            {
                var values = Values(rows[offset],costume);
                // Each row is as tall as its tallest wrapped text cell plus 24 padding, but never
                // under 135. The picture column is not measured.
                var rowHeight = Math.Max(135, values.Select((x,i)=>Text(x,widths[i]-18).Height+24).Max());
                // The first row on a page is always taken, so one very long row can exceed 1100 on
                // its own. With minimum-height rows, 105+7×135=1050, and an eighth row would reach
                // 1185, so seven rows fit per page.
                if (chunk.Count>0 && height+rowHeight>1100) break;
                chunk.Add((rows[offset++],rowHeight)); height += rowHeight;
            }
            height += 30;
            var visual = new DrawingVisual(); using (var c = visual.RenderOpen())
            {
                c.DrawRectangle(Brushes.White,null,new Rect(0,0,total,height));
                // Page numbers in the title are 1-based.
                c.DrawText(Text(title + " · " + (pages.Count+1), total-40, 25), new System.Windows.Point(20,12));
                double y=55; var headers = Headers(costume).Append("效果图").ToArray(); double x=20;
                for (int i=0;i<headers.Length;i++) { c.DrawRectangle(Brushes.LightGray,new Pen(Brushes.Gray,1),new Rect(x,y,widths[i],50)); c.DrawText(Text(headers[i],widths[i]-16),new System.Windows.Point(x+8,y+12)); x+=widths[i]; }
                y+=50;
                foreach (var visible in chunk)
                {
                    var row=visible.Row; var rowHeight=visible.Height; x=20; var cells=Values(row,costume);
                    // This runs over widths, which has one more entry than cells, so the last
                    // index falls to the picture branch.
                    for (int i=0;i<widths.Length;i++)
                    {
                        c.DrawRectangle(Brushes.White,new Pen(Brushes.Gray,.7),new Rect(x,y,widths[i],rowHeight));
                        if (i<cells.Length) c.DrawText(Text(cells[i],widths[i]-18),new System.Windows.Point(x+9,y+10));
                        else { var image=Load(root,row.ImageRef); if(image!=null){var scale=Math.Min((widths[i]-16)/image.PixelWidth,(rowHeight-16)/image.PixelHeight);c.DrawImage(image,new Rect(x+(widths[i]-image.PixelWidth*scale)/2,y+(rowHeight-image.PixelHeight*scale)/2,image.PixelWidth*scale,image.PixelHeight*scale));} }
                        x+=widths[i];
                    }
                    y+=rowHeight;
                }
            }
            // This caps bitmap height when a single row makes a page very tall.
            if (height>16000) throw new IOException("单条设计说明过长，请缩短后再导出图片／PDF。");
            // At 96 DPI, one device-independent unit maps to one pixel, so the bitmap is exactly
            // total×height pixels.
            var bitmap=new RenderTargetBitmap((int)Math.Ceiling(total),(int)Math.Ceiling(height),96,96,PixelFormats.Pbgra32); bitmap.Render(visual); bitmap.Freeze(); pages.Add(bitmap);
        }
        return pages.ToArray();
    }
    static void Excel(string path, IReadOnlyList<AiSetPlan> rows, bool costume, string root)
    {
        // A random temporary name beside the target keeps a failed export from leaving a partial
        // file at the path. The finally block removes it if it was not moved.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var headers = Headers(costume).Append("效果图").ToArray();
            // An empty trailing cell leaves room for the picture. The column at Length-2 (the
            // description) is 55 wide and the others 25.
            CueTableExcelExporter.Export(temporary, new CueExcelSnapshot(headers, rows.Select(r=>Values(r,costume).Append(string.Empty).ToArray()).ToArray(), headers.Select((_,i)=>i==headers.Length-2?55.0:25.0).ToArray()));
            using var zip=ZipFile.Open(temporary,ZipArchiveMode.Update);
            XDocument Read(string name){using var stream=zip.GetEntry(name)!.Open();return XDocument.Load(stream);}
            // Any existing entry is deleted first because CreateEntry would otherwise add a
            // duplicate entry name.
            void Write(string name,XDocument xml){zip.GetEntry(name)?.Delete();using var stream=zip.CreateEntry(name).Open();xml.Save(stream);}
            var sheet=Read("xl/worksheets/sheet1.xml");
            XNamespace main="http://schemas.openxmlformats.org/spreadsheetml/2006/main",rels="http://schemas.openxmlformats.org/package/2006/relationships",ro="http://schemas.openxmlformats.org/officeDocument/2006/relationships",xdr="http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing",a="http://schemas.openxmlformats.org/drawingml/2006/main",ct="http://schemas.openxmlformats.org/package/2006/content-types";
            // Only data rows (r above 1) become 100 points tall; the header row keeps its height.
            // Rows without an r attribute compare as null and are skipped.
            foreach(var row in sheet.Descendants(main+"row").Where(x=>(int?)x.Attribute("r")>1)){row.SetAttributeValue("ht",100);row.SetAttributeValue("customHeight",1);}
            var wsDr=new XElement(xdr+"wsDr",new XAttribute(XNamespace.Xmlns+"xdr",xdr),new XAttribute(XNamespace.Xmlns+"a",a));
            var relationships=new XElement(rels+"Relationships");var images=0;
            // Pictures are numbered only for rows that load, so design1.jpg may belong to any row.
            // rIdN and the drawing ids follow the same counter.
            for(int r=0;r<rows.Count;r++){var image=Load(root,rows[r].ImageRef);if(image==null)continue;images++;using(var stream=zip.CreateEntry($"xl/media/design{images}.jpg").Open()){var encoder=new JpegBitmapEncoder{QualityLevel=85};encoder.Frames.Add(BitmapFrame.Create(image));encoder.Save(stream);}
                relationships.Add(new XElement(rels+"Relationship",new XAttribute("Id","rId"+images),new XAttribute("Type",ro.NamespaceName+"/image"),new XAttribute("Target",$"../media/design{images}.jpg")));
                // The picture is fitted into a 170×120-pixel box and converted at 9525 EMU per
                // pixel. A 1000×500 image gives ratio 0.17, so 170×85 pixels becomes cx=1619250
                // and cy=809625.
                var ratio=Math.Min(170.0/image.PixelWidth,120.0/image.PixelHeight);long cx=(long)(image.PixelWidth*ratio*9525),cy=(long)(image.PixelHeight*ratio*9525);
                // Column and row are zero-based. headers.Length-1 is the picture column, and r+1
                // skips the header row. An offset of 76200 EMU is 8 pixels.
                wsDr.Add(new XElement(xdr+"oneCellAnchor",new XElement(xdr+"from",new XElement(xdr+"col",headers.Length-1),new XElement(xdr+"colOff",76200),new XElement(xdr+"row",r+1),new XElement(xdr+"rowOff",76200)),new XElement(xdr+"ext",new XAttribute("cx",cx),new XAttribute("cy",cy)),new XElement(xdr+"pic",new XElement(xdr+"nvPicPr",new XElement(xdr+"cNvPr",new XAttribute("id",images),new XAttribute("name","设计图"+images)),new XElement(xdr+"cNvPicPr")),new XElement(xdr+"blipFill",new XElement(a+"blip",new XAttribute(ro+"embed","rId"+images)),new XElement(a+"stretch",new XElement(a+"fillRect"))),new XElement(xdr+"spPr",new XElement(a+"xfrm",new XElement(a+"off",new XAttribute("x",0),new XAttribute("y",0)),new XElement(a+"ext",new XAttribute("cx",cx),new XAttribute("cy",cy))),new XElement(a+"prstGeom",new XAttribute("prst","rect"),new XElement(a+"avLst")))),new XElement(xdr+"clientData")));
            }
            // The drawing, its relationships and the content-type entries are added only when at
            // least one picture exists.
            if(images>0){sheet.Root!.Add(new XElement(main+"drawing",new XAttribute(ro+"id","rIdDesign")));Write("xl/worksheets/_rels/sheet1.xml.rels",new XDocument(new XElement(rels+"Relationships",new XElement(rels+"Relationship",new XAttribute("Id","rIdDesign"),new XAttribute("Type",ro.NamespaceName+"/drawing"),new XAttribute("Target","../drawings/design.xml")))));Write("xl/drawings/design.xml",new XDocument(wsDr));Write("xl/drawings/_rels/design.xml.rels",new XDocument(relationships));var types=Read("[Content_Types].xml");types.Root!.Add(new XElement(ct+"Default",new XAttribute("Extension","jpg"),new XAttribute("ContentType","image/jpeg")),new XElement(ct+"Override",new XAttribute("PartName","/xl/drawings/design.xml"),new XAttribute("ContentType","application/vnd.openxmlformats-officedocument.drawing+xml")));Write("[Content_Types].xml",types);}
            // The sheet is saved after the drawing reference is attached.
            Write("xl/worksheets/sheet1.xml",sheet);
            // The archive is disposed explicitly so it is flushed and its handle released before
            // the move. The using would otherwise close it only after Move.
            zip.Dispose();
            File.Move(temporary,path,true);
        }
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    static void Pdf(string path, BitmapSource[] pages)
    {
        // Object ids are 1 for the catalog and 2 for the page tree, and each page i uses 3+3i,
        // plus one for its content and two for its image. For the second page that is 6, 7 and 8.
        // offsets starts with a placeholder for object 0, and objects are written in ascending id
        // order so the list lines up with the xref.
        using var file=File.Create(path);var offsets=new List<long>{0};void W(string value){var b=Encoding.ASCII.GetBytes(value);file.Write(b);}void O(int id,string body){offsets.Add(file.Position);W($"{id} 0 obj\n{body}\nendobj\n");}
        W("%PDF-1.4\n");O(1,"<< /Type /Catalog /Pages 2 0 R >>");O(2,$"<< /Type /Pages /Count {pages.Length} /Kids ["+string.Join(" ",Enumerable.Range(0,pages.Length).Select(i=>$"{3+i*3} 0 R"))+"] >>");
        // Pages are 842 points wide, and height keeps the bitmap's aspect: 1600×1200 gives 631.5.
        // The content stream stretches the image over the whole page. The JPEG bytes are written
        // raw outside W, with /Length set to their byte count.
        for(int i=0;i<pages.Length;i++){var image=pages[i];int page=3+i*3;var height=842.0*image.PixelHeight/image.PixelWidth;var heightText=height.ToString("0.##",CultureInfo.InvariantCulture);O(page,$"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 {heightText}] /Resources << /XObject << /Im0 {page+2} 0 R >> >> /Contents {page+1} 0 R >>");var content=$"q 842 0 0 {heightText} 0 0 cm /Im0 Do Q\n";O(page+1,$"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\nstream\n{content}endstream");using(var stream=new MemoryStream()){var encoder=new JpegBitmapEncoder{QualityLevel=95};encoder.Frames.Add(BitmapFrame.Create(image));encoder.Save(stream);var data=stream.ToArray();offsets.Add(file.Position);W($"{page+2} 0 obj\n<< /Type /XObject /Subtype /Image /Width {image.PixelWidth} /Height {image.PixelHeight} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {data.Length} >>\nstream\n");file.Write(data);W("\nendstream\nendobj\n");}}
        // The xref lists object 0 as free and then the offset of each object. Every entry is a
        // 10-digit offset padded to the fixed 20-byte line the format expects.
        var xref=file.Position;W($"xref\n0 {offsets.Count}\n0000000000 65535 f \n");foreach(var offset in offsets.Skip(1))W(offset.ToString("0000000000",CultureInfo.InvariantCulture)+" 00000 n \n");W($"trailer\n<< /Size {offsets.Count} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }
}
