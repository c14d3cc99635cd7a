/*
 * Lays out organisation-chart nodes as a tree and draws them with SkiaSharp as PNG, either as one
 * image or cut into vertical page strips. Layout gives each leaf the next horizontal slot and
 * centres each parent over its first and last child. RenderBitmap uses that layout to size a white
 * canvas, draw elbow connectors, then boxes with a code and up to two wrapped description lines.
 * RenderPages crops the full bitmap into the column ranges from Slices and encodes each strip
 * separately.
 */
using SkiaSharp;
using Syrilio.Printing;
namespace Syrilio.Organigrammi;
/// <summary>Replica grafica dell’organigramma alberato web utilizzando Skia invece di HTML/CSS.</summary>
public static class OrganigrammaPrintChart
{
    private const float BoxWidth = 220, BoxHeight = 78, SlotWidth = 260, LevelHeight = 145;
    public static IReadOnlyList<OrganigrammaPrintNodeLayout> Layout(IReadOnlyList<OrgNode> nodes)
    {
        var ids = nodes.Select(n=>n.Id).ToHashSet();
        // A node whose parent is null or missing from the input is grouped under key 0 and laid
        // out as a root; siblings are ordered by Seq, then Id.
        var children = nodes.GroupBy(n=>n.IdPadre is {} p && ids.Contains(p) ? p : 0)
            .ToDictionary(g=>g.Key,g=>g.OrderBy(n=>n.Seq).ThenBy(n=>n.Id).ToArray());
        var result=new List<OrganigrammaPrintNodeLayout>(); var visiting=new HashSet<int>(); float cursor=0;
        // Works post-order and returns the node's unshifted centre: two leaves at 0 and 260 put
        // their parent at 130, stored as X 180 after the 50-pixel margin, with Y = depth × 145 +
        // 45.
        float Assign(OrgNode node,int depth){
            // A node already on the current recursion path is not laid out again, so a parent
            // cycle cannot recurse forever.
            if(!visiting.Add(node.Id)) return cursor;
            var kids=children.GetValueOrDefault(node.Id)??Array.Empty<OrgNode>();
            float center;
            if(kids.Length==0){ center=cursor; cursor+=SlotWidth; }
            else{ var centers=kids.Select(c=>Assign(c,depth+1)).ToArray(); center=(centers.First()+centers.Last())/2; }
            visiting.Remove(node.Id); result.Add(new(node.Id,center+50,depth*LevelHeight+45)); return center;
        }
        foreach(var root in children.GetValueOrDefault(0)??Array.Empty<OrgNode>()) Assign(root,0);
        return result;
    }
    public static IReadOnlyList<(int X,int Width)> Slices(int width,int pages)
    {
        // The page count is clamped between 1 and the width, so every strip is at least one pixel
        // wide.
        int count=Math.Clamp(pages,1,Math.Max(1,width)); var list=new List<(int X,int Width)>(count);
        // Boundaries are computed in long and rounded down, so strips differ by at most one pixel
        // and sum to the width: width 1400 over 3 pages gives widths 466, 467 and 467.
        for(int i=0;i<count;i++){ int x=(int)((long)width*i/count), end=(int)((long)width*(i+1)/count); list.Add((x,end-x)); }
        return list;
    }
    public static IReadOnlyList<byte[]> RenderPages(IReadOnlyList<OrgNode> nodes,string style,int pages)
    {
        using var full=RenderBitmap(nodes,style);
        return Slices(full.Width,pages).Select(slice=>
        {
            using var bmp=new SKBitmap(slice.Width,full.Height,false); using(var canvas=new SKCanvas(bmp))
            { canvas.Clear(SKColors.White); canvas.DrawBitmap(full,new SKRect(slice.X,0,slice.X+slice.Width,full.Height),new SKRect(0,0,slice.Width,full.Height)); }
            return Encode(bmp);
        }).ToArray();
    }
    public static byte[] Render(IReadOnlyList<OrgNode> nodes,string style)
    {
        using var bitmap=RenderBitmap(nodes,style);
        return Encode(bitmap);
    }
    private static byte[] Encode(SKBitmap bitmap)
    {
        using var image=SKImage.FromBitmap(bitmap); using var data=image.Encode(SKEncodedImageFormat.Png,100);return data.ToArray();
    }
    private static SKBitmap RenderBitmap(IReadOnlyList<OrgNode> nodes,string style)
    {
        var layout=Layout(nodes); var byId=layout.ToDictionary(x=>x.Id);
        float maxX=layout.Count==0?0:layout.Max(x=>x.X), maxY=layout.Count==0?0:layout.Max(x=>x.Y);
        // The canvas is at least 1400 × 520, otherwise the furthest box plus its size and a
        // margin.
        int width=Math.Max(1400,(int)(maxX+BoxWidth+50)), height=Math.Max(520,(int)(maxY+BoxHeight+55));
        // Any unrecognised style falls back to the default colour.
        var header=style switch{ "midnight"=>new SKColor(7,22,44), "aurora"=>new SKColor(85,35,94), _=>new SKColor(24,49,83)};
        var bitmap=new SKBitmap(width,height,false); using var canvas=new SKCanvas(bitmap); canvas.Clear(SKColors.White);
        var regular=PrintFonts.Regular; var bold=PrintFonts.Bold;
        using var stroke=new SKPaint{Color=new SKColor(150,163,181),StrokeWidth=2,IsAntialias=true,Style=SKPaintStyle.Stroke};
        // Filetti padre-figlio.
        foreach(var node in nodes) if(byId.TryGetValue(node.Id,out var from)&&node.IdPadre is {} p&&byId.TryGetValue(p,out var to)){
            // Each connector runs from the parent's bottom centre down to mid-height, across, then
            // down to the child's top centre; assistants get a dashed line.
            stroke.PathEffect=node.IsAssistant?SKPathEffect.CreateDash(new[]{8f,6f},0):null;var x1=to.X+BoxWidth/2;var y1=to.Y+BoxHeight;var x2=from.X+BoxWidth/2;var y2=from.Y;var mid=(y1+y2)/2;
            canvas.DrawLine(x1,y1,x1,mid,stroke);canvas.DrawLine(x1,mid,x2,mid,stroke);canvas.DrawLine(x2,mid,x2,y2,stroke);
        }
        stroke.PathEffect=null;
        foreach(var node in nodes) if(byId.TryGetValue(node.Id,out var item)){
            // A colour that fails to parse falls back to white.
            var color=SKColor.TryParse(node.Color,out var parsed)?parsed:SKColors.White;
            using var fill=new SKPaint{Color=color,IsAntialias=true,Style=SKPaintStyle.Fill}; using var edge=new SKPaint{Color=node.IsAssistant?header:new SKColor(186,196,210),StrokeWidth=node.IsAssistant?1.4f:1,IsAntialias=true,Style=SKPaintStyle.Stroke};
            var rect=new SKRect(item.X,item.Y,item.X+BoxWidth,item.Y+BoxHeight); canvas.DrawRoundRect(rect,8,8,fill);canvas.DrawRoundRect(rect,8,8,edge);
            using var codeFont=new SKFont(bold,17,1,0); using var textFont=new SKFont(regular,14,1,0);using var text=new SKPaint{Color=new SKColor(25,38,57),IsAntialias=true};
            canvas.DrawText(node.Cod??"",item.X+BoxWidth/2,item.Y+25,SKTextAlign.Center,codeFont,text);
            // Descriptions wrap at 28 characters, and only the first two lines are drawn, 17
            // pixels apart.
            foreach(var (line,i) in Wrap(node.Descr??"",28).Take(2).Select((v,i)=>(v,i))) canvas.DrawText(line,item.X+BoxWidth/2,item.Y+49+i*17,SKTextAlign.Center,textFont,text);
        }
        return bitmap;
    }
    /// <summary>
    /// Greedy wrap: a word starts a new line only if adding it would pass the length, and a word
    /// longer than the limit stays whole on its own line.
    /// </summary>
    private static IEnumerable<string> Wrap(string value,int length){var words=value.Split(' ',StringSplitOptions.RemoveEmptyEntries);var line="";foreach(var word in words){if(line.Length>0&&line.Length+word.Length+1>length){yield return line;line=word;}else line=line.Length==0?word:$"{line} {word}";}if(line.Length>0)yield return line;}
}
