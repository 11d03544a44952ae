/*
 * Keeps customer display settings in a JSON file per company and machine, and turns them into
 * screen bounds. Read falls back to defaults on the preferred secondary screen when the file is
 * missing, unreadable or null. Loaded, saved and resolved settings all pass through Normalize.
 * ResolveScreen matches by device name first, then by the largest overlap with the saved
 * rectangle, then falls back to the secondary screen.
 */
using System.Drawing;using System.Text.Json;using System.Windows.Forms;namespace Zenvitor.PosGourmet.WinForms;
public sealed class CustomerDisplaySettings {
 public bool Enabled{get;set;}
 public string ScreenDeviceName{get;set;}=string.Empty;
 public bool FullScreen{get;set;}=true;
 public bool AlwaysOnTop{get;set;}=true;
 public int X{get;set;}
 public int Y{get;set;}
 public int Width{get;set;}=1024;
 public int Height{get;set;}=768;
 public bool AdvertisingEnabled{get;set;}=true;
 public int AdvertisingIntervalSeconds{get;set;}=8;
 public bool AdvertisingRandomOrder{get;set;}=true;
}
public sealed class CustomerDisplaySettingsManager {
 private static readonly JsonSerializerOptions JsonOptions=new(){WriteIndented=true,PropertyNameCaseInsensitive=true};
 public CustomerDisplaySettingsManager(int companyId,string? root=null){
  // Invalid file-name characters in the machine name become underscores, and a blank result falls
  // back to POSTO.
  var safePost=string.Concat(Environment.MachineName.Select(x=>Path.GetInvalidFileNameChars().Contains(x)?'_':x));PostName=string.IsNullOrWhiteSpace(safePost)?"POSTO":safePost;
  var folder=root??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Zenvitor","POS Gourmet CSharp","postos");
  // Company 3 on machine CAIXA1 gives empresa-3-posto-CAIXA1-visor.json.
  FilePath=Path.Combine(folder,$"empresa-{companyId}-posto-{PostName}-visor.json");
 }
 public string PostName{get;}
 public string FilePath{get;}
 public CustomerDisplaySettings Read(){
  // Any read or parse error is swallowed and a null result is ignored, so both end in the defaults
  // below.
  if(File.Exists(FilePath)){try{var loaded=JsonSerializer.Deserialize<CustomerDisplaySettings>(File.ReadAllText(FilePath),JsonOptions);if(loaded!=null)return Normalize(loaded);}catch{}}
  // The display is enabled by default only when more than one screen exists.
  var secondary=PreferredSecondaryScreen();return new CustomerDisplaySettings{Enabled=Screen.AllScreens.Length>1,ScreenDeviceName=secondary.DeviceName,FullScreen=true,AlwaysOnTop=true,X=secondary.Bounds.X,Y=secondary.Bounds.Y,Width=secondary.Bounds.Width,Height=secondary.Bounds.Height};
 }
 /// <summary>
 /// Normalize edits the given instance, so the caller's object is adjusted as well.
 /// </summary>
 public void Save(CustomerDisplaySettings settings){settings=Normalize(settings);Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);File.WriteAllText(FilePath,JsonSerializer.Serialize(settings,JsonOptions));}
 /// <summary>
 /// A windowed rectangle is kept if some screen overlaps it by at least 100×100; otherwise it moves
 /// to the resolved screen's working-area corner, shrunk to fit.
 /// </summary>
 public Rectangle ResolveBounds(CustomerDisplaySettings settings){settings=Normalize(settings);var screen=ResolveScreen(settings);if(settings.FullScreen)return screen.Bounds;var requested=new Rectangle(settings.X,settings.Y,settings.Width,settings.Height);if(!Screen.AllScreens.Any(x=>Rectangle.Intersect(x.Bounds,requested).Width>=100&&Rectangle.Intersect(x.Bounds,requested).Height>=100))requested=new Rectangle(screen.WorkingArea.X,screen.WorkingArea.Y,Math.Min(settings.Width,screen.WorkingArea.Width),Math.Min(settings.Height,screen.WorkingArea.Height));return requested;}
 /// <summary>
 /// Unlike ResolveBounds, this can fail, and it keeps the window off the operator screen.
 /// </summary>
 internal bool TryResolveOperationalBounds(CustomerDisplaySettings settings,Rectangle operatorScreen,out Rectangle bounds)=>CustomerDisplayPlacement.TryResolve(settings,operatorScreen,Screen.AllScreens.Select(s=>new CustomerDisplayMonitor(s.DeviceName,s.Bounds,s.WorkingArea)).ToArray(),out bounds);
 /// <summary>
 /// Sizes floored at 1 keep the saved rectangle non-empty for the overlap test.
 /// </summary>
 public Screen ResolveScreen(CustomerDisplaySettings settings){var exact=Screen.AllScreens.FirstOrDefault(x=>x.DeviceName.Equals(settings.ScreenDeviceName,StringComparison.OrdinalIgnoreCase));if(exact!=null)return exact;var saved=new Rectangle(settings.X,settings.Y,Math.Max(1,settings.Width),Math.Max(1,settings.Height));var nearest=Screen.AllScreens.OrderByDescending(x=>IntersectionArea(x.Bounds,saved)).FirstOrDefault();return nearest==null||IntersectionArea(nearest.Bounds,saved)<=0?PreferredSecondaryScreen():nearest;}
 /// <summary>
 /// Width 300 becomes 640; an interval of 1 becomes 3, and 200 becomes 120.
 /// </summary>
 private static CustomerDisplaySettings Normalize(CustomerDisplaySettings settings){settings.Width=Math.Max(640,settings.Width);settings.Height=Math.Max(480,settings.Height);settings.AdvertisingIntervalSeconds=Math.Clamp(settings.AdvertisingIntervalSeconds,3,120);return settings;}
 /// <summary>
 /// Non-primary screens at or right of the primary's right edge come first, nearest first; with no
 /// non-primary screen, the primary is returned.
 /// </summary>
 private static Screen PreferredSecondaryScreen(){var primary=Screen.PrimaryScreen??Screen.AllScreens[0];return Screen.AllScreens.Where(x=>!x.Primary).OrderByDescending(x=>x.Bounds.Left>=primary.Bounds.Right).ThenBy(x=>Math.Abs(x.Bounds.Left-primary.Bounds.Right)).FirstOrDefault()??primary;}
 /// <summary>
 /// Long arithmetic keeps large areas from overflowing int.
 /// </summary>
 private static long IntersectionArea(Rectangle first,Rectangle second){var intersection=Rectangle.Intersect(first,second);return (long)Math.Max(0,intersection.Width)*Math.Max(0,intersection.Height);}
}
