/*
 * Owner-draws the tabs of a TabControl in theme colors and can undo it. Attach records the
 * control's original draw mode in a weak table keyed by the control, hooks DrawItem and switches
 * to OwnerDrawFixed. Detach restores that mode and drops the entry. The paint handler reads the
 * profile through the stored provider on every draw, so a later theme change shows without
 * reattaching.
 */
using System; using System.Drawing; using System.Runtime.CompilerServices; using System.Windows.Forms;
using CalteMex.Theming;
namespace App.Dialogs { internal static class TabControlThemer { private static readonly ConditionalWeakTable<TabControl,TabState> States=new(); private sealed class TabState { public TabState(TabDrawMode originalDrawMode,Func<ThemeProfile> profileProvider){OriginalDrawMode=originalDrawMode;ProfileProvider=profileProvider;} public TabDrawMode OriginalDrawMode{get;} public Func<ThemeProfile> ProfileProvider{get;set;}=null!; public bool Attached{get;set;} }
 /// <summary>
 /// GetValue runs its factory only on the first Attach, so that call alone captures the draw mode;
 /// later calls just swap the provider. Removing the handler before adding it keeps repeated calls
 /// from drawing each tab twice.
 /// </summary>
 public static void Attach(TabControl tabControl,Func<ThemeProfile> profileProvider){ArgumentNullException.ThrowIfNull(tabControl);ArgumentNullException.ThrowIfNull(profileProvider);var state=States.GetValue(tabControl,_=>new TabState(_.DrawMode,profileProvider));state.ProfileProvider=profileProvider;tabControl.DrawItem-=OnDrawItem;tabControl.DrawItem+=OnDrawItem;tabControl.DrawMode=TabDrawMode.OwnerDrawFixed;state.Attached=true;}
 public static void Detach(TabControl tabControl){ArgumentNullException.ThrowIfNull(tabControl);if(!States.TryGetValue(tabControl,out var state)||!state.Attached)return;tabControl.DrawItem-=OnDrawItem;tabControl.DrawMode=state.OriginalDrawMode;state.Attached=false;States.Remove(tabControl);}
 private static void OnDrawItem(object sender,DrawItemEventArgs e){if(sender is not TabControl tabControl||e.Index<0||e.Index>=tabControl.TabPages.Count||!States.TryGetValue(tabControl,out var state))return;var palette=FreePreview.ThemePalette.FromProfile(state.ProfileProvider());
  var bounds=tabControl.GetTabRect(e.Index);var backColor=e.Index==tabControl.SelectedIndex?palette.RaisedSurface:palette.Surface;
  var foreColor=e.Index==tabControl.SelectedIndex?palette.PrimaryText:palette.SecondaryText;using(var brush=new SolidBrush(backColor))e.Graphics.FillRectangle(brush,bounds);
  // The selected tab gets a 3-pixel accent bar 2 pixels above its bottom edge, inset 3 pixels on
  // each side.
  if(e.Index==tabControl.SelectedIndex){using var pen=new Pen(palette.Accent,3);e.Graphics.DrawLine(pen,bounds.Left+3,bounds.Bottom-2,bounds.Right-3,bounds.Bottom-2);}
  var textBounds=Rectangle.Inflate(bounds,-8,-3);TextRenderer.DrawText(e.Graphics,tabControl.TabPages[e.Index].Text,tabControl.Font,textBounds,foreColor,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis);
 } } }
