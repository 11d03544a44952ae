/*
 * Picks bounds for a customer display on a monitor that does not overlap the operator screen. It
 * returns false when the display is disabled, when there are fewer than two monitors, or when
 * nothing usable remains.
 */
using System.Drawing;namespace Zenvitor.PosGourmet.WinForms;
internal sealed record CustomerDisplayMonitor(string DeviceName,Rectangle Bounds,Rectangle WorkingArea);
internal static class CustomerDisplayPlacement{
 internal static bool TryResolve(CustomerDisplaySettings settings,Rectangle operatorScreen,IReadOnlyList<CustomerDisplayMonitor> monitors,out Rectangle bounds){
  bounds=Rectangle.Empty;
  if(!settings.Enabled||monitors.Count<2||operatorScreen.IsEmpty)return false;
  var foreign=monitors.Where(m=>!m.Bounds.IntersectsWith(operatorScreen)).ToArray();
  // Without a device name, a monitor containing the saved X,Y is tried first; with a name, only a
  // matching non-operator monitor counts.
  var target=string.IsNullOrWhiteSpace(settings.ScreenDeviceName)?foreign.OrderByDescending(m=>m.Bounds.Contains(new Point(settings.X,settings.Y))).FirstOrDefault():foreign.FirstOrDefault(m=>string.Equals(m.DeviceName,settings.ScreenDeviceName,StringComparison.OrdinalIgnoreCase));
  if(target==null)return false;
  var usable=settings.FullScreen?target.Bounds:Rectangle.Intersect(target.Bounds,target.WorkingArea);
  if(usable.Width<=0||usable.Height<=0)return false;
  if(settings.FullScreen){bounds=usable;}else{
   var width=Math.Min(Math.Max(640,settings.Width),usable.Width);var height=Math.Min(Math.Max(480,settings.Height),usable.Height);
   // Width never exceeds usable.Width, so Clamp's range stays valid: X=1500 on a 0–1920 area with
   // width 1024 becomes 896.
   bounds=new Rectangle(Math.Clamp(settings.X,usable.Left,usable.Right-width),Math.Clamp(settings.Y,usable.Top,usable.Bottom-height),width,height);
  }
  return !bounds.IntersectsWith(operatorScreen);
 }
}
