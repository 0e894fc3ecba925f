/*
 * Builds a blurred, tinted copy of the desktop wallpaper for the primary screen and hands out
 * ImageBrushes whose Viewbox picks the slice that lies behind a given element. Brush and
 * full-screen callers build a Request through Geometry. GetOrRequest then looks it up in a
 * most-recently-used list under Gate, returning a cached or same-size fallback bitmap and queueing
 * the request for a background Work task. ReadAndRender locates the wallpaper file and its
 * registry style, and Render scales, composites, box-blurs and tones the pixels. Video wallpapers
 * are routed to DynamicWallpaperGlassService, and Notify coalesces Updated events onto the UI
 * dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SydaFen.Models;
using SydaFen.Services.Appearance;
using SydaFen.Services.Win32;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;
using WpfClipboard = System.Windows.Clipboard;
using WpfCursor = System.Windows.Input.Cursor;
using WpfCursors = System.Windows.Input.Cursors;

namespace SydaFen.Services;

public static partial class WallpaperGlassService
{
    public const long CacheBudgetBytes = 24L * 1024 * 1024;
    /// <summary>
    /// Maximum width*height, 128 Mi pixels, that CanDecodeSource accepts for a wallpaper source
    /// image.
    /// </summary>
    public const long SourcePixelLimit = 128L * 1024 * 1024;
    /// <summary>
    /// Records compare by value, so HashSet lookups and the == checks in GetOrRequest require every
    /// field to match, including the exact Radius double. The cache scan instead tolerates a radius
    /// difference below 0.5.
    /// </summary>
    private sealed record Request(int Generation,int Width,int Height,int PhysicalWidth,int PhysicalHeight,double Radius);
    /// <summary>
    /// A rendered bitmap together with its key and its byte size, which is counted into
    /// _cacheBytes.
    /// </summary>
    private sealed record Entry(Request Key,BitmapSource Bitmap,long Bytes);
    /// <summary>
    /// Guards Cache, Failed, the request slots, the flags, _generation, _cacheBytes and
    /// _launcherRadius.
    /// </summary>
    private static readonly object Gate=new();
    /// <summary>
    /// The front holds the most recently used entry: GetOrRequest moves hits to the front and
    /// TrimCache evicts from the back.
    /// </summary>
    private static readonly LinkedList<Entry> Cache=new();
    private static readonly HashSet<Request> Failed=new();
    /// <summary>
    /// _pending holds the latest request waiting to render. A request equal to either this or
    /// _current is not queued again.
    /// </summary>
    private static Request? _pending,_current;
    /// <summary>
    /// _running stays true once a Work task has been started, which blocks a second start.
    /// _generationFailed makes GetOrRequest return null for every request until Invalidate clears
    /// it.
    /// </summary>
    private static bool _running,_generationFailed;
    /// <summary>
    /// Incremented by Invalidate and stamped into each Request by Geometry, so requests made after
    /// an invalidation no longer match older keys exactly.
    /// </summary>
    private static int _generation;
    private static long _cacheBytes;
    private static double? _launcherRadius;
    /// <summary>
    /// A 0/1 flag used with Interlocked so that at most one Updated dispatch is queued at a time.
    /// </summary>
    private static int _notifyPending;
    /// <summary>
    /// Each side must be 1..32768 and the area at most SourcePixelLimit. The long cast keeps the
    /// product from overflowing: 32768*32768 = 1,073,741,824 passes both side checks but fails the
    /// area check.
    /// </summary>
    internal static bool CanDecodeSource(int width,int height)=>width>0&&height>0&&width<=32768&&height<=32768&&(long)width*height<=SourcePixelLimit;
    public static string LastStatus{get;private set;}="cold";
    public static event Action? Updated;
    /// <summary>
    /// When non-null, this overrides the blurRadius argument of GetFullScreenBlurred.
    /// </summary>
    public static double? FullScreenBlurRadius
    {
        get{lock(Gate)return _launcherRadius;}
        set{lock(Gate)_launcherRadius=value;}
    }
    public static long CachedBytes{get{lock(Gate)return _cacheBytes;}}
    /// <summary>
    /// Resets the ambience and video state, then bumps the generation. Clearing Failed, _pending
    /// and _generationFailed lets the next request retry. Cached bitmaps remain and can still be
    /// served through the generation-agnostic fallback in GetOrRequest.
    /// </summary>
    public static void Invalidate()
    {
        Appearance.WallpaperAmbience.Reset();
        DynamicWallpaperGlassService.Invalidate();
        lock(Gate){_generation++;Failed.Clear();_pending=null;_generationFailed=false;}
    }
    /// <summary>
    /// Keeps the four most recently used entries, subtracting each evicted size from _cacheBytes,
    /// and forgets every failed request so it can be retried.
    /// </summary>
    public static void TrimCache(){lock(Gate){while(Cache.Count>4&&Cache.Last!=null){_cacheBytes-=Cache.Last.Value.Bytes;Cache.RemoveLast();}Failed.Clear();}}

    /// <summary>
    /// Pre-decodes and blurs the wallpaper at the primary screen's dimensions so a later
    /// full-screen blur request can be served from the cache.
    /// </summary>
internal static void WarmUpForBlur(double blurRadius, double? dpiOverride = null)
    {
        // Every failure is swallowed, so a warm-up can never throw into its caller.
        try
        {
            var geom = Appearance.GlassScreenGeometry.PrimaryBounds();
            if (geom.Width < 4 || geom.Height < 4) return;
            // Same primary-at-origin requirement that Geometry enforces, checked early to skip the
            // DPI work.
            if (geom.X != 0 || geom.Y != 0) return;
            var primaryScreen = Screen.PrimaryScreen;
            if (primaryScreen != null && DynamicWallpaperGlassService.IsVideo(primaryScreen))
                return;

            // An override is used only within (0, 4]; any other value falls through to reading the
            // scale from a window.
            double dpiX = (dpiOverride is > 0 and <= 4) ? dpiOverride.Value : 0;
            if (dpiX <= 0)
            {
                try
                {
                    var app = WpfApp.Current;
                    // Prefers MainWindow, then the first visible window, then any window of the
                    // application.
                    var wnd = app?.MainWindow ?? (app == null ? null : app.Windows.Cast<Window>().FirstOrDefault(w => w.IsVisible)) ?? app?.Windows.Cast<Window>().FirstOrDefault();
                    // TransformToDevice.M11 is the horizontal DIP-to-pixel factor, for example 1.5
                    // at 144 DPI; it is floored at 1.0.
                    if (wnd != null && PresentationSource.FromVisual(wnd) is { CompositionTarget: not null } src)
                        dpiX = Math.Max(1.0, src.CompositionTarget.TransformToDevice.M11);
                    else if (wnd != null)
                        dpiX = Math.Max(1.0, VisualTreeHelper.GetDpi(wnd).DpiScaleX);
                }
                catch
                {
                }
            }
            // With no usable window the scale defaults to 1.0.
            if (dpiX <= 0) dpiX = 1.0;

            // The blur radius is mapped through GlassBlurResponse and converted to physical
            // pixels, for example an effective radius of 20 at scale 1.5 gives 30.
            double physicalRadius = GlassBlurResponse.EffectiveRadius(blurRadius) * dpiX;
            var req = Geometry(geom.Width, geom.Height, physicalRadius);
            // The returned bitmap is discarded; the call only fills the cache or queues a render.
            if (req != null) _ = GetOrRequest(req);
        }
        catch
        {
        }
    }
    /// <summary>
    /// Turns a size and a physical radius into a cache key, or returns null when the size is
    /// unusable or the primary screen is not at (0,0).
    /// </summary>
    private static Request? Geometry(double width,double height,double radius)
    {
        if (!double.IsFinite(width)||!double.IsFinite(height)||width<4||height<4) return null;
        var bounds=Appearance.GlassScreenGeometry.PrimaryBounds();
        if (bounds.Width<4||bounds.Height<4||bounds.X!=0||bounds.Y!=0)return null;
        // The working resolution is capped at 1280 on the longer side: 3840x2160 gives scale
        // 0.3333 and a 1280x720 key, while 1024x768 keeps scale 1.
        double scale=Math.Min(1.0,1280.0/Math.Max(width,height));
        // The radius is rounded to 0.1 and clamped to 0..576 so near-equal radii share a key; a
        // non-finite radius becomes 40.
        double r=double.IsFinite(radius)?Math.Clamp(Math.Round(radius,1),0,576):40;
        // The physical size stored in the key always comes from the primary bounds, not from the
        // width and height arguments.
        lock(Gate)return new Request(_generation,Math.Max(4,(int)Math.Round(width*scale)),Math.Max(4,(int)Math.Round(height*scale)),bounds.Width,bounds.Height,r);
    }
    public static BitmapSource? GetFullScreenBlurred(double widthDip,double heightDip,double blurRadius=40)
    {
        double radius;
        lock(Gate)radius=_launcherRadius??blurRadius;
        var bounds=Appearance.GlassScreenGeometry.PrimaryBounds();
        // Pixels per DIP derived from the screen, for example 2560 / 1280 DIP = 2.0.
        double dpiX=widthDip>0?bounds.Width/widthDip:1.0;

        var primaryScreen = Screen.PrimaryScreen;
        if (primaryScreen != null && DynamicWallpaperGlassService.IsVideo(primaryScreen))
        {
            return DynamicWallpaperGlassService.GetFrame(
                primaryScreen,
                radius,
                dpiX,
                WpfApp.Current?.Windows.Cast<Window>().FirstOrDefault(w => w.IsVisible));
        }

        double physicalRadius = GlassBlurResponse.EffectiveRadius(radius) * dpiX;
        var req=Geometry(widthDip,heightDip,physicalRadius);
        return req==null?null:GetOrRequest(req);
    }
    private static BitmapSource? GetOrRequest(Request request)
    {
        lock(Gate)
        {
            // An exact hit needs identical generation and sizes and a radius within 0.5. The hit
            // is moved to the front to keep the list in recency order.
            for(var node=Cache.First;node!=null;node=node.Next)if(node.Value.Key.Generation==request.Generation&&node.Value.Key.Width==request.Width&&node.Value.Key.Height==request.Height&&node.Value.Key.PhysicalWidth==request.PhysicalWidth&&node.Value.Key.PhysicalHeight==request.PhysicalHeight&&Math.Abs(node.Value.Key.Radius-request.Radius)<0.5){Cache.Remove(node);Cache.AddFirst(node);return node.Value.Bitmap;}
            // Fallback that ignores radius: if no exact match, serve any same-geometry
            // blurred entry so we avoid a wallpaper-sized-solid frame while the new
            // render is still in flight.
            var staleFallback=Cache.FirstOrDefault(e=>e.Key.Generation==request.Generation&&e.Key.Width==request.Width&&e.Key.Height==request.Height&&e.Key.PhysicalWidth==request.PhysicalWidth&&e.Key.PhysicalHeight==request.PhysicalHeight)?.Bitmap;
            // Second fallback ignores the generation, so after Invalidate the previous wallpaper's
            // blur is still shown until the new render lands.
            if(staleFallback==null)staleFallback=Cache.FirstOrDefault(e=>e.Key.Width==request.Width&&e.Key.Height==request.Height&&e.Key.PhysicalWidth==request.PhysicalWidth&&e.Key.PhysicalHeight==request.PhysicalHeight)?.Bitmap;
            var fallback=staleFallback;
            // A known failure yields null, not the fallback bitmap.
            if(_generationFailed||Failed.Contains(request))return null;
            // A request already pending or in progress is not queued again.
            if(_current==request||_pending==request)return fallback;
            // Overwrites any older pending request, so only the newest request waits.
            _pending=request;LastStatus="updating";
            // Only kick off a new worker loop if none is currently running.
            if(!_running){_running=true;_=Task.Run(Work);}
            return fallback;
        }
    }
    /// <summary>
    /// Lets the video path report a new frame through the same status and Updated channel.
    /// </summary>
    internal static void PublishDynamicFrame()
    {
        LastStatus = "live-video-ready";
        Notify();
    }

    /// <summary>
    /// May be called from any thread. Handlers run on the dispatcher at Background priority.
    /// </summary>
    internal static void Notify()
    {
        var application = WpfApp.Current;
        if (application == null || application.Dispatcher.HasShutdownStarted) return;
        // Only the caller that flips the flag from 0 to 1 queues a dispatch; later calls return
        // until it runs.
        if (Interlocked.CompareExchange(ref _notifyPending, 1, 0) != 0) return;
        application.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() =>
        {
            // The flag is cleared before the handlers run, so a Notify raised during Updated
            // schedules one more dispatch.
            Interlocked.Exchange(ref _notifyPending, 0);
            Updated?.Invoke();
        }));
    }
    private static BitmapSource? ReadAndRender(Request r)
    {
        // Asks Windows for the current wallpaper path into a buffer of 32768 characters; a failed
        // call gives null.
        var sb=new StringBuilder(32768);string? path=NativeMethods.SystemParametersInfo(NativeConstants.SPI_GETDESKWALLPAPER,(uint)sb.Capacity,sb,0)?sb.ToString():null;
        // A missing path or file falls back to the TranscodedWallpaper copy under the roaming
        // AppData Themes folder.
        if(path==null||!File.Exists(path))path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Microsoft","Windows","Themes","TranscodedWallpaper");
        // Files larger than 64 MiB are not decoded.
        if(!File.Exists(path)||new FileInfo(path).Length>64L*1024*1024)return null;
        using(var d=Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop"))
        {
            // Tiled wallpapers produce no bitmap.
            if(d?.GetValue("TileWallpaper")?.ToString()=="1")return null;
            // An absent or unparsable style is treated as 10.
            int style=int.TryParse(d?.GetValue("WallpaperStyle")?.ToString(),out var parsedStyle)?parsedStyle:10;
            // Only styles 0, 2, 6, 10 and 22 are rendered; Render repeats this check.
            if(style is not 0 and not 2 and not 6 and not 10 and not 22)return null;
            // The desktop background is read as "R G B" and fills any area the image does not
            // cover; anything other than three parsable bytes leaves black.
            var color=System.Windows.Media.Colors.Black;using(var colors=Registry.CurrentUser.OpenSubKey(@"Control Panel\Colors")){var parts=colors?.GetValue("Background")?.ToString()?.Split(' ',StringSplitOptions.RemoveEmptyEntries);if(parts?.Length==3&&byte.TryParse(parts[0],out var red)&&byte.TryParse(parts[1],out var green)&&byte.TryParse(parts[2],out var blue))color=System.Windows.Media.Color.FromRgb(red,green,blue);}
            // The sharing flags let other processes write or delete the file while it is being
            // read.
            using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
            // Screen rectangles are only needed for the spanned style 22.
            System.Drawing.Rectangle? virtualScreen=style==22?Appearance.GlassScreenGeometry.VirtualBounds():null,primaryScreen=style==22?Appearance.GlassScreenGeometry.PrimaryBounds():null;
            return Render(stream,style,r.Width,r.Height,r.PhysicalWidth,r.PhysicalHeight,r.Radius,color,Appearance.FrostMaterial.BackdropSaturation(Appearance.ThemeService.IsDark),Appearance.FrostMaterial.BackdropGain(Appearance.ThemeService.IsDark),virtualScreen,primaryScreen);
        }
    }
    internal static BitmapSource? Render(Stream stream,int style,int width,int height,int physicalWidth,int physicalHeight,double radius,System.Windows.Media.Color background,double saturation=1,double gain=1,System.Drawing.Rectangle? virtualScreen=null,System.Drawing.Rectangle? primaryScreen=null)
    {
        // The target must be 4..1280 on each side, matching the cap in Geometry.
        if(width<4||height<4||width>1280||height>1280||physicalWidth<4||physicalHeight<4||style is not 0 and not 2 and not 6 and not 10 and not 22)return null;
        // DelayCreation reads the header, which gives the frame size without decoding the pixels.
        var source=BitmapDecoder.Create(stream,BitmapCreateOptions.DelayCreation,BitmapCacheOption.None);if(source.Frames.Count==0)return null;
        int sourceWidth=source.Frames[0].PixelWidth,sourceHeight=source.Frames[0].PixelHeight;
        // Dimension rejections are reported through LastStatus before returning null.
        if(!CanDecodeSource(sourceWidth,sourceHeight)){LastStatus="source-dimensions-unsupported";return null;}
        // Decode at bounded dimensions so we only allocate the pixels we actually need.
        stream.Position=0;
        // The stream is rewound because the header probe advanced it. OnLoad decodes fully during
        // EndInit, so the stream can be closed once Render returns.
        var decode=new BitmapImage();
        decode.BeginInit();
        decode.CacheOption=BitmapCacheOption.OnLoad;
        decode.StreamSource=stream;
        // Aspect-fit: scale down to fit within 1280x1280 ceiling, preserving aspect.
        if(sourceWidth>=sourceHeight)decode.DecodePixelWidth=Math.Min(1280,sourceWidth);
        else decode.DecodePixelHeight=Math.Min(1280,sourceHeight);
        decode.EndInit();decode.Freeze();
        // Bgra32 fixes the byte order to B, G, R, A, which the loops below index as offsets 0..3.
        var converted=new FormatConvertedBitmap(decode,System.Windows.Media.PixelFormats.Bgra32,null,0);converted.Freeze();
        int sourcePixelWidth=converted.PixelWidth,sourcePixelHeight=converted.PixelHeight;
        // checked makes an oversized buffer throw OverflowException instead of wrapping to a wrong
        // length.
        var pixels=new byte[checked(sourcePixelWidth*sourcePixelHeight*4)];converted.CopyPixels(pixels,sourcePixelWidth*4,0);
        var static2=new byte[checked(width*height*4)];
        // Scale uses the original source size; sampling uses normalized coordinates, so the
        // decoded size only affects sharpness. Style 6 fits: a 1920x1200 source into 1280x720 gets
        // min(0.667, 0.6) = 0.6, giving 1152x720 with 64-pixel side bars. Other styles fill with
        // max = 0.667, giving 1280x800 cropped 40 pixels top and bottom.
        double scale=style==6?Math.Min((double)width/sourceWidth,(double)height/sourceHeight):Math.Max((double)width/sourceWidth,(double)height/sourceHeight),drawW=sourceWidth*scale,drawH=sourceHeight*scale;
        // Style 2 stretches the image to the whole target, ignoring aspect ratio.
        if(style==2){drawW=width;drawH=height;}
        // Style 0 keeps native pixel size: a 1000-pixel-wide source on a 2560-pixel screen
        // rendered at 1280 draws 500 wide, centered.
        if(style==0){drawW=(double)sourceWidth*width/physicalWidth;drawH=(double)sourceHeight*height/physicalHeight;}
        double ox=(width-drawW)/2,oy=(height-drawH)/2;
        // Spanned wallpaper (style 22): the desktop is one canvas that can include
        // space left of or above the primary screen. Shift the canvas origin so
        // the primary screen's slice of that canvas lands at (0,0) of the blur.
        if(style==22&&virtualScreen is System.Drawing.Rectangle vs&&vs.Width>0&&vs.Height>0
            &&primaryScreen is System.Drawing.Rectangle ps&&ps.Width>0&&ps.Height>0)
        {
            // fitU and fitV map physical pixels to working pixels. With the primary at X 0 and the
            // virtual screen starting at -1920, ox shifts left by 1920*fitU so the primary's slice
            // starts at column 0.
            double fitU=(double)width/physicalWidth,fitV=(double)height/physicalHeight;
            double canvasW=vs.Width*fitU,canvasH=vs.Height*fitV;
            scale=Math.Max(canvasW/sourceWidth,canvasH/sourceHeight);
            drawW=sourceWidth*scale;drawH=sourceHeight*scale;
            ox=(canvasW-drawW)/2-(ps.X-vs.X)*fitU;
            oy=(canvasH-drawH)/2-(ps.Y-vs.Y)*fitV;
        }
        // Nearest-neighbour sampling. Pixels outside the drawn rectangle take the opaque
        // background color.
        for(int y=0;y<height;y++)for(int x=0;x<width;x++)
        {
            int o=(y*width+x)*4;
            if(x<ox||y<oy||x>=ox+drawW||y>=oy+drawH){static2[o]=background.B;static2[o+1]=background.G;static2[o+2]=background.R;static2[o+3]=255;continue;}
            int sourceX=Math.Clamp((int)((x-ox)/drawW*sourcePixelWidth),0,sourcePixelWidth-1),sourceY=Math.Clamp((int)((y-oy)/drawH*sourcePixelHeight),0,sourcePixelHeight-1),s=(sourceY*sourcePixelWidth+sourceX)*4;
            // Source alpha is composited over the background and the result made opaque: a=128,
            // channel 255 over 0 gives 32640/255 = 128.
            int a=pixels[s+3];
            static2[o]=(byte)((pixels[s]*a+background.B*(255-a))/255);
            static2[o+1]=(byte)((pixels[s+1]*a+background.G*(255-a))/255);
            static2[o+2]=(byte)((pixels[s+2]*a+background.R*(255-a))/255);
            static2[o+3]=255;
        }
        // The smaller axis scale converts the physical radius to working pixels.
        double scaleX=(double)width/physicalWidth,scaleY=(double)height/physicalHeight,uniformScale=Math.Min(scaleX,scaleY);
        // Ambience receives the composited pixels before blur and toning.
        Appearance.WallpaperAmbience.Accept(static2);
        // Three box passes of radius r spread roughly as wide as one blur of about 2r, which is
        // why the radius is halved: radius 40 at uniform scale 0.5 gives round(10) = 10, capped by
        // the larger dimension.
        int physicalRadius=(int)Math.Round(Math.Clamp(double.IsFinite(radius)?radius:40,0,576)*uniformScale/2)
        ; int blurRadius=Math.Min(physicalRadius,Math.Max(width,height));
        if(blurRadius>0)
        {
            // Each pass blurs rows into output and then columns back into static2, so after three
            // pairs the result sits in static2.
            var output=new byte[static2.Length];for(int pass=0;pass<3;pass++){BoxPass(static2,output,width,height,blurRadius,true);BoxPass(output,static2,width,height,blurRadius,false);}
        }
        // Toning runs after blur on the final pixels; the alpha bytes are left at 255.
        Tone(static2,saturation,gain);
        // 96 DPI keeps one bitmap pixel per DIP; brushes stretch it anyway.
        var image=BitmapSource.Create(width,height,96,96,System.Windows.Media.PixelFormats.Bgra32,null,static2,width*4);image.Freeze();return image;
    }
    private static void Tone(byte[] pixels,double saturation,double gain)
    {
        // Saturation is limited to 0..1 and gain to 0.5..1.6; non-finite values become 1, which is
        // neutral.
        saturation=double.IsFinite(saturation)?Math.Clamp(saturation,0,1):1;gain=double.IsFinite(gain)?Math.Clamp(gain,.5,1.6):1;
        // Neutral settings leave the pixels untouched.
        if(saturation>=.999&&Math.Abs(gain-1)<.001)return;
        for(int p=0;p<pixels.Length;p+=4)
        {
            // Luma uses Rec. 709 weights applied in B, G, R order. Saturation 0 turns each pixel
            // gray at luma*gain, and saturation 1 keeps only the gain.
            double b=pixels[p],g=pixels[p+1],r=pixels[p+2],luma=.0722*b+.7152*g+.2126*r;
            pixels[p]=ClampToByte((luma+(b-luma)*saturation)*gain);
            pixels[p+1]=ClampToByte((luma+(g-luma)*saturation)*gain);
            pixels[p+2]=ClampToByte((luma+(r-luma)*saturation)*gain);
        }
    }
    /// <summary>
    /// Rounds before clamping, so 255.6 becomes 255 and -0.4 becomes 0.
    /// </summary>
    internal static byte ClampToByte(double v) => (byte)Math.Clamp((int)Math.Round(v),0,255);
    /// <summary>
    /// Running box average along rows or columns. Indices past the edge are clamped, which repeats
    /// the border pixel.
    /// </summary>
    private static void BoxPass(byte[] input,byte[] output,int width,int height,int radius,bool horizontal)
    {
        // Horizontal passes step 4 bytes per pixel; vertical passes step a whole row, width*4
        // bytes. count is the window length 2r+1.
        int lines=horizontal?height:width,pixels=horizontal?width:height,step=horizontal?4:width*4,count=radius*2+1;
        for(int line=0;line<lines;line++)for(int channel=0;channel<4;channel++)
        {
            // Seeds the sum for the window centred on the first pixel; with r=2, indices -2..2
            // clamp to 0,0,0,1,2.
            int start=(horizontal?line*width*4:line*4)+channel,sum=0;for(int p=-radius;p<=radius;p++)sum+=input[start+Math.Clamp(p,0,pixels-1)*step];
            // After writing the truncated average, the sample entering the window is added and the
            // one leaving is subtracted, so each pixel costs O(1) whatever the radius.
            for(int p=0;p<pixels;p++){output[start+p*step]=(byte)(sum/count);sum+=input[start+Math.Clamp(p+radius+1,0,pixels-1)*step]-input[start+Math.Clamp(p-radius,0,pixels-1)*step];}
        }
    }
    /// <summary>
    /// True only for a finite rectangle at least 4x4 that lies entirely inside a screen whose
    /// origin is (0,0).
    /// </summary>
    public static bool Fits(double x,double y,double width,double height,double screenWidth,double screenHeight)=>
        double.IsFinite(screenWidth) && double.IsFinite(screenHeight) &&
        double.IsFinite(x) && double.IsFinite(y) && double.IsFinite(width) && double.IsFinite(height) &&
        x >= 0 && y >= 0 && width >= 4 && height >= 4 && x + width <= screenWidth && y + height <= screenHeight;

    /// <summary>
    /// Intersects the rectangle with the screen and keeps it only when the visible part is at least
    /// 24x24. For example x=-50, width=200 gives x=0, width=150. On failure every output is 0.
    /// </summary>
    internal static bool TryClipPopupRect(double x, double y, double width, double height, double screenWidth, double screenHeight, out double cx, out double cy, out double cw, out double ch)
    {
        cx = cy = cw = ch = 0;
        if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(width) || !double.IsFinite(height) ||
            !double.IsFinite(screenWidth) || !double.IsFinite(screenHeight) || screenWidth < 24 || screenHeight < 24)
            return false;

        double left = Math.Max(0, x);
        double top = Math.Max(0, y);
        double right = Math.Min(screenWidth, x + width);
        double bottom = Math.Min(screenHeight, y + height);
        cw = right - left;
        ch = bottom - top;
        if (cw < 24 || ch < 24)
            return false;

        cx = left;
        cy = top;
        return Fits(cx, cy, cw, ch, screenWidth, screenHeight);
    }

    /// <summary>
    /// No panel radius is passed, so GetBrushForCore reads the blur from the app's glass settings.
    /// </summary>
    public static ImageBrush? GetBrushFor(FrameworkElement element, double blurRadius = 42) =>
        GetBrushForCore(element, null);

    public static ImageBrush? GetPanelBrushFor(FrameworkElement element, double blurRadius) =>
        GetBrushForCore(element, blurRadius);

    /// <summary>
    /// Returns a brush showing the blurred wallpaper behind element, or null when it cannot be
    /// aligned.
    /// </summary>
    private static ImageBrush? GetBrushForCore(FrameworkElement element, double? panelRadius)
    {
        // VerifyAccess throws unless the call is on the element's dispatcher thread.
        element.Dispatcher.VerifyAccess();
        if (!element.IsVisible || element.ActualWidth < 4 || element.ActualHeight < 4 || PresentationSource.FromVisual(element) == null) return null;

        // A root that is not a Window, such as a popup, counts as transient and may be clipped to
        // the screen.
        bool isTransientPopup = PresentationSource.FromVisual(element)?.RootVisual is not Window;

        try
        {
            double radius = panelRadius ?? GlassParameters.Read((WpfApp.Current as App)?.Settings ?? new AppSettings()).Blur;
            // A non-positive blur disables the glass backdrop.
            if (radius <= 0) return null;

            var screen = DynamicWallpaperGlassService.ScreenAt(element);
            if (DynamicWallpaperGlassService.IsVideo(screen))
            {
                var dynamicFrame = DynamicWallpaperGlassService.GetFrame(
                    screen,
                    radius,
                    VisualTreeHelper.GetDpi(element).DpiScaleX,
                    Window.GetWindow(element));
                if (dynamicFrame is null) return null;

                // Corners are converted to screen pixels and then made relative to that screen's
                // bounds.
                var dynamicPoint = element.PointToScreen(new Point(0, 0));
                var dynamicPoint2 = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
                var dynamicX = dynamicPoint.X - screen.Bounds.X;
                var dynamicY = dynamicPoint.Y - screen.Bounds.Y;
                var dynamicWidth = dynamicPoint2.X - dynamicPoint.X;
                var dynamicHeight = dynamicPoint2.Y - dynamicPoint.Y;
                if (isTransientPopup
                    && !Fits(dynamicX, dynamicY, dynamicWidth, dynamicHeight, screen.Bounds.Width, screen.Bounds.Height))
                {
                    // The boolean result is ignored. On failure the outputs are zeroed, so the
                    // Fits check in AlignedBrush then returns null.
                    TryClipPopupRect(
                        dynamicX,
                        dynamicY,
                        dynamicWidth,
                        dynamicHeight,
                        screen.Bounds.Width,
                        screen.Bounds.Height,
                        out dynamicX,
                        out dynamicY,
                        out dynamicWidth,
                        out dynamicHeight);
                }

                // Left unfrozen and passed to TrackBrush so that it can still be modified later.
                var dynamicBrush = AlignedBrush(
                    dynamicFrame,
                    dynamicX,
                    dynamicY,
                    dynamicWidth,
                    dynamicHeight,
                    screen.Bounds.Width,
                    screen.Bounds.Height,
                    freeze: false);
                if (dynamicBrush != null)
                    DynamicWallpaperGlassService.TrackBrush(screen, dynamicBrush, Window.GetWindow(element));
                return dynamicBrush;
            }

            var boundsRectangle = Appearance.GlassScreenGeometry.PrimaryBounds();
            if (boundsRectangle.Width < 4 || boundsRectangle.Height < 4 || boundsRectangle.X != 0 || boundsRectangle.Y != 0) return null;
            var point = element.PointToScreen(new Point(0, 0));
            var point2 = element.PointToScreen(new Point(element.ActualWidth, element.ActualHeight));
            var point3 = element.PointToScreen(new Point(element.ActualWidth, 0));
            // The top-right corner must line up with the other two corners within 2 pixels;
            // rotated or skewed elements get no brush.
            if (Math.Abs(point3.Y - point.Y) > 2 || Math.Abs(point3.X - point2.X) > 2) return null;
            double x = point.X, y = point.Y, width = point2.X - point.X, height = point2.Y - point.Y;
            // Snaps edges up to 2 pixels outside the screen back onto it before Fits, as
            // AlignedBrush does again later.
            if (x >= -2 && x < 0) {width += x;x=0;} if (y >= -2 && y < 0) {height += y;y=0;}
            if (x + width > boundsRectangle.Width && x + width <= boundsRectangle.Width + 2) width = boundsRectangle.Width - x;
            if (y + height > boundsRectangle.Height && y + height <= boundsRectangle.Height + 2) height = boundsRectangle.Height - y;
            if (!Fits(x, y, width, height, boundsRectangle.Width, boundsRectangle.Height))
            {
                // Floating menus can temporarily sit outside the primary monitor.
                // Blur the visible fraction instead of omitting the backdrop.
                if (!isTransientPopup || !TryClipPopupRect(x, y, width, height, boundsRectangle.Width, boundsRectangle.Height, out x, out y, out width, out height))
                    return null;
            }
            // The radius is read again here for the static-wallpaper branch.
            double radius2 = panelRadius ?? GlassParameters.Read((WpfApp.Current as App)?.Settings ?? new AppSettings()).Blur;
            double physicalRadius = GlassBlurResponse.EffectiveRadius(radius2) * VisualTreeHelper.GetDpi(element).DpiScaleX;
            var request = Geometry(boundsRectangle.Width, boundsRectangle.Height, physicalRadius);
            var bitmap = request == null ? null : GetOrRequest(request);
            // Null when neither an exact nor a fallback bitmap exists yet; in that case
            // GetOrRequest has only queued a render.
            if (bitmap == null) return null;
            return AlignedBrush(bitmap, x, y, width, height, boundsRectangle.Width, boundsRectangle.Height);
        }
        catch (InvalidOperationException) { return null; }
    }

    internal static ImageBrush? AlignedBrush(
        BitmapSource bitmap,
        double x,
        double y,
        double w,
        double h,
        double screenWidth,
        double screenHeight,
        bool freeze = true)
    {
        // DPI-rounding correction: window edges land on exact pixel boundaries but PointToScreen uses
        // double DPI conversion, so the computed edge may be ~1px off - snap outer edges.
        if (x >= -2 && x < 0) { w += x; x = 0; }
        if (y >= -2 && y < 0) { h += y; y = 0; }
        if (x + w > screenWidth && x + w <= screenWidth + 2) w = screenWidth - x;
        if (y + h > screenHeight && y + h <= screenHeight + 2) h = screenHeight - y;
        if (!Fits(x, y, w, h, screenWidth, screenHeight))
            return null;

        // The Viewbox is in fractions of the full screen, so it stays aligned whatever the
        // bitmap's working resolution: an element at x 480 and width 640 on a 1920-pixel screen
        // maps to 0.25 and 0.333.
        var brush = new ImageBrush(bitmap)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewbox = new Rect(x / screenWidth, y / screenHeight, w / screenWidth, h / screenHeight)
        };
        // Frozen brushes can be shared across threads; the video path opts out.
        if (freeze) brush.Freeze();
        return brush;
    }
}
