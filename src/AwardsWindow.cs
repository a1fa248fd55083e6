/*
 * Shows the current competition's entries as a thumbnail grid on the selected projection screen
 * and lets the user allocate awards by clicking, dragging or using a preview dialog. Render
 * rebuilds the award bar counts and the whole grid from main.Rows, filtered by the mode and
 * minimum-score combo boxes, and it runs again after every control change, resize and allocation.
 * The chosen field carries state from an award button click to the next image click: an award name
 * allocates that award, an empty string clears, and null opens the preview. Allocate saves a
 * cloned entry through Store, has MainWindow refresh its rows, then re-renders. Preview opens a
 * modal window that steps through the filtered entries as they were when it opened.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Effects;
using DataObject=System.Windows.DataObject;
using Point=System.Windows.Point;

namespace ClubManagerWindows;

public class AwardsWindow:Window{
/// <summary>
/// Maps each award name to its bar button so Render can update the label, enabled state and
/// highlight; a repeated award name keeps only the last button here.
/// </summary>
private readonly Dictionary<string,Button> awardButtons=new();
private readonly CheckBox authors=new(){Content="Show authors",Foreground=Brushes.White,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(10,0,0,0)};
private readonly ScrollViewer photoScroll=new(){VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
private readonly MainWindow main;private readonly WrapPanel photos=new();
private readonly ComboBox minimum=new();private readonly ComboBox mode=new();
private readonly ComboBox size=new();private readonly TextBlock note=new(){TextWrapping=TextWrapping.Wrap};private string? chosen;
/// <summary>
/// SetWindowPos places windows in the screen's pixel coordinates, which is how the Bounds rectangle
/// of the projection screen is expressed.
/// </summary>
[DllImport("user32.dll")]private static extern bool SetWindowPos(IntPtr window,IntPtr after,int x,int y,int width,int height,uint flags);
public AwardsWindow(MainWindow main){this.main=main;Owner=main;Title="Allocate awards";Width=SystemParameters.WorkArea.Width*.94;Height=SystemParameters.WorkArea.Height*.92;MinWidth=700;MinHeight=500;FontSize=14;Background=new SolidColorBrush(Color.FromRgb(36,36,36));Foreground=Brushes.White;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;Topmost=true;WindowStartupLocation=WindowStartupLocation.Manual;
// Runs once the native handle exists; -1 is HWND_TOPMOST and 64 is SWP_SHOWWINDOW, so the window
// covers the projection screen's full bounds above other windows, overriding the Width and Height
// set above.
SourceInitialized+=delegate{var target=main.SelectedProjectionScreen.Bounds;SetWindowPos(new WindowInteropHelper(this).Handle,new IntPtr(-1),target.X,target.Y,target.Width,target.Height,64);};
KeyDown+=delegate(object _,KeyEventArgs e){if(e.Key==Key.Escape){e.Handled=true;Close();}};
var root=new DockPanel{Margin=new Thickness(20)};
var top=new StackPanel();top.Children.Add(new TextBlock{Text="Allocate awards",FontSize=24,FontWeight=FontWeights.Bold});
var controls=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,10,0,10)};
mode.Foreground=minimum.Foreground=MainWindow.Navy;mode.Items.Add("Scored, highest first");mode.Items.Add("Unscored");mode.Items.Add("All images");mode.SelectedIndex=0;mode.Width=210;controls.Children.Add(mode);controls.Children.Add(new TextBlock{Text=" Minimum score ",VerticalAlignment=VerticalAlignment.Center});
// Offers every whole score from 0 to ScoreMax inclusive, so a ScoreMax of 20 gives 21 choices.
for(var i=0;i<=main.Current.Base.Competition.ScoreMax;i++)minimum.Items.Add(i);minimum.SelectedIndex=0;minimum.Width=70;controls.Children.Add(minimum);
controls.Children.Add(new TextBlock{Text=" Thumbnail size ",VerticalAlignment=VerticalAlignment.Center});
foreach(var value in new[]{"Auto","Very small","Small","Medium","Large"})size.Items.Add(value);size.SelectedIndex=0;size.Width=120;size.Foreground=MainWindow.Navy;controls.Children.Add(size);controls.Children.Add(authors);
controls.Children.Add(MainWindow.Button("Close",Close,false));top.Children.Add(controls);DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
var bottom=new StackPanel();
var awardBar=new UniformGrid{Rows=1,HorizontalAlignment=HorizontalAlignment.Stretch};
// Clicking the armed award again disarms it. Moving the mouse with the left button held starts a
// copy drag that carries the award name as plain string data, which the thumbnail borders' Drop
// handlers read.
foreach(var award in main.Current.Base.Awards){var button=Chip(award.Name,()=>{chosen=chosen==award.Name?null:award.Name;note.Text=chosen==null?"Select an image to preview.":$"Drag the award onto an image, or click an image to allocate {award.Name}.";Render();});awardButtons[award.Name]=button;button.Margin=new Thickness(3);button.PreviewMouseMove+=(_,e)=>{if(e.LeftButton==MouseButtonState.Pressed)DragDrop.DoDragDrop(button,award.Name,DragDropEffects.Copy);};awardBar.Children.Add(button);}
// An empty string, unlike null, arms removal, so the next image click passes "" to Allocate and
// clears that image's award.
awardBar.Children.Add(Chip("Remove award",()=>{chosen="";note.Text="Select the image whose award should be cleared.";Render();}));
var removal=new Border{Child=new TextBlock{Text="🗑 Drop here to remove award",TextAlignment=TextAlignment.Center},Padding=new Thickness(10),Margin=new Thickness(3),BorderBrush=Brushes.Gray,BorderThickness=new Thickness(1),AllowDrop=true};
// Accepts only the custom format set by award badges on thumbnails, whose payload is the entry Id;
// an Id not found in main.Rows is ignored.
removal.Drop+=delegate(object _,DragEventArgs e){if(e.Data.GetDataPresent("clubmanager-award-removal")&&e.Data.GetData("clubmanager-award-removal") is int id){var entry=main.Rows.FirstOrDefault(r=>r.Id==id);if(entry!=null)Allocate(entry,"");}};
bottom.Children.Add(note);bottom.Children.Add(awardBar);bottom.Children.Add(removal);DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);
photoScroll.Content=photos;root.Children.Add(photoScroll);Content=root;
// Every change of filter, thumbnail size, author toggle or window or viewport size triggers a full
// rebuild of the grid.
mode.SelectionChanged+=delegate{Render();};minimum.SelectionChanged+=delegate{Render();};size.SelectionChanged+=delegate{Render();};SizeChanged+=delegate{Render();};photoScroll.SizeChanged+=delegate{Render();};authors.Checked+=delegate{Render();};authors.Unchecked+=delegate{Render();};
Render();}
/// <summary>
/// Picks the column count that gives the widest 4:3 thumbnails for count images in width by height,
/// allowing 14 per cell for each border's margin of 5 and thickness of 2 on both sides.
/// </summary>
private static(int,double)FitImages(int count,double width,double height){if(count==0)return(1,120);
// Columns are capped by how many 170-wide cells fit. If no column count gives images at least 120
// high (or the full height, when that is smaller), the fallback (max,120) is returned and the
// panel scrolls.
var max=Math.Max(1,Math.Min(count,(int)((width+10)/170)));var best=(max,120.0);var bestWidth=0.0;
// Example: 6 images in 1000 by 600. One column gives height 86 and is skipped. Two give 186 high
// and 248 usable. Three give 239.5 high and 319.3 usable, beating four (236) and five (186), so
// (3,239.5) is returned.
for(var columns=1;columns<=max;columns++){var rows=(count+columns-1)/columns;var cellWidth=(width-columns*14)/columns;var cellHeight=(height-rows*14)/rows;var imageHeight=Math.Min(cellWidth*.75,cellHeight);if(imageHeight<Math.Min(120,height))continue;var usableWidth=Math.Min(cellWidth,imageHeight/.75);if(usableWidth>bestWidth){bestWidth=usableWidth;best=(columns,imageHeight);}}
return best;}
/// <summary>
/// Known names, compared case-insensitively, get fixed colours; any other name, including "Remove
/// award", falls back to grey.
/// </summary>
private static Color AwardColor(string name)=>name.ToLowerInvariant()switch{"gold" or "1st"=>Color.FromRgb(233,191,89),"2nd" or "silver"=>Color.FromRgb(212,221,229),"3rd" or "bronze"=>Color.FromRgb(210,147,102),"very highly commended"=>Color.FromRgb(207,180,236),"highly commended"=>Color.FromRgb(168,201,238),"commended"=>Color.FromRgb(166,210,182),"certificate"=>Color.FromRgb(232,215,179),_=>Color.FromRgb(112,112,112)};
/// <summary>
/// The chip background is the award colour at half brightness so the white text stays readable;
/// badges on images use the full colour.
/// </summary>
private static Button Chip(string label,Action action){var button=MainWindow.Button(label,action,false);var color=AwardColor(label);button.Background=new SolidColorBrush(Color.FromRgb((byte)(color.R/2),(byte)(color.G/2),(byte)(color.B/2)));button.Foreground=Brushes.White;button.BorderBrush=Brushes.Gray;button.BorderThickness=new Thickness(1);button.FontSize=12;button.Height=46;button.FontWeight=FontWeights.Bold;button.Padding=new Thickness(8,0,8,0);return button;}
/// <summary>
/// Saves a clone carrying the new name instead of editing the entry in place. On success it disarms
/// chosen, so each allocation needs a fresh award pick, and refreshes main.Rows before Render
/// recounts. An exception leaves chosen unchanged and shows its message in the note.
/// </summary>
private void Allocate(Entry entry,string name){try{var updated=Store.Clone(entry);updated.AwardName=name;Store.SaveEntry(main.Current,updated);chosen=null;note.Text=name==""?"Award cleared.":name+" allocated and saved.";main.RefreshRows();Render();}catch(Exception ex){note.Text=ex.Message;}}
/// <summary>
/// Mode indices 0, 1 and 2 follow the order of the mode combo items; a selection that is not an int
/// counts as minimum 0.
/// </summary>
private List<Entry>FilteredEntries()=>LightboxEntries.Select(main.Rows,mode.SelectedIndex,minimum.SelectedItem is int value?value:0);
/// <summary>
/// Remaining is the award's Limit minus the entries already holding that name, floored at 0. For
/// example, Limit 3 with 5 holders shows 0 and disables the button. The armed award gets a thicker
/// white border.
/// </summary>
private void Render(){foreach(var award in main.Current.Base.Awards){if(!awardButtons.TryGetValue(award.Name,out var button))continue;var remaining=Math.Max(0,award.Limit-main.Rows.Count(e=>e.AwardName==award.Name));button.Content=new TextBlock{Text=award.Name+" ("+remaining+")",MaxHeight=32,TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center};button.IsEnabled=remaining>0;button.BorderBrush=chosen==award.Name?Brushes.White:Brushes.Gray;button.BorderThickness=new Thickness(chosen==award.Name?2:1);}
Border Badge(string text,Brush background,Brush foreground,HorizontalAlignment alignment)=>new(){Background=background,CornerRadius=new CornerRadius(3),Margin=new Thickness(4),Width=32,Height=22,HorizontalAlignment=alignment,VerticalAlignment=VerticalAlignment.Top,Child=new TextBlock{Text=text,Foreground=foreground,FontSize=11,FontWeight=FontWeights.Bold,TextAlignment=TextAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};
photos.Children.Clear();var entries=FilteredEntries();
// Before the first layout the viewport reports 0, so the size is estimated from the window minus
// margins and the top and bottom bars.
var availableWidth=photoScroll.ViewportWidth>0?photoScroll.ViewportWidth:Math.Max(200,(ActualWidth>0?ActualWidth:Width)-60);
var availableHeight=photoScroll.ViewportHeight>0?photoScroll.ViewportHeight:Math.Max(120,(ActualHeight>0?ActualHeight:Height)-280);
int columns;double imageHeight;
// Index 0 is Auto. Indices 1 to 4 set a fixed column count and a height that is a fraction of the
// viewport, clamped to per-size bounds. For example, Medium in a 700-high viewport gives
// 700*.208=145.6, which lies within 112 to 256, with 6 columns.
if(size.SelectedIndex<=0)(columns,imageHeight)=FitImages(entries.Count,availableWidth,availableHeight);
else{var chosenSize=size.SelectedIndex-1;columns=new[]{10,8,6,4}[chosenSize];imageHeight=Math.Clamp(availableHeight*new[]{.096,.144,.208,.272}[chosenSize],new[]{51.2,80,112,144}[chosenSize],new[]{104.0,176.0,256.0,336.0}[chosenSize]);}
// The overlay is taller when authors are shown, to fit the extra line; the position badge is
// lifted by this height.
var width=Math.Max(40,(availableWidth-columns*14)/columns);var overlayHeight=authors.IsChecked==true?52.0:36.0;
// The cell label is a column letter plus a zero-based row number, so with 6 columns index 7
// becomes "B1".
for(var index=0;index<entries.Count;index++){var entry=entries[index];var cell=((char)('A'+index%columns))+(index/columns).ToString();var grid=new Grid{Width=width,Height=imageHeight,Background=new SolidColorBrush(Color.FromRgb(8,12,16))};
grid.Children.Add(new Image{Source=MainWindow.Bitmap(Store.Image(main.Current,entry)),Stretch=Stretch.Uniform});
var positionBadge=Badge(cell,Brushes.White,Brushes.Black,HorizontalAlignment.Right);positionBadge.VerticalAlignment=VerticalAlignment.Bottom;positionBadge.Margin=new Thickness(4,4,4,overlayHeight+4);grid.Children.Add(positionBadge);
// The score badge sits top right; unscored entries show a dash.
grid.Children.Add(Badge(entry.Score?.ToString()??"—",new SolidColorBrush(Color.FromArgb(191,100,100,100)),Brushes.White,HorizontalAlignment.Right));
var details=new StackPanel{VerticalAlignment=VerticalAlignment.Center};if(authors.IsChecked==true)details.Children.Add(new TextBlock{Text=entry.Author,FontSize=11,Foreground=Brushes.White,TextTrimming=TextTrimming.CharacterEllipsis});
details.Children.Add(new TextBlock{Text=entry.Title,FontSize=22,Foreground=Brushes.White,TextTrimming=TextTrimming.CharacterEllipsis});
grid.Children.Add(new Border{Background=new SolidColorBrush(Color.FromArgb(128,0,0,0)),Height=overlayHeight,VerticalAlignment=VerticalAlignment.Bottom,Padding=new Thickness(6,0,6,0),Child=details});
// The award badge sits top left, and MaxWidth keeps it clear of the score badge.
if(entry.AwardName!=""){var color=AwardColor(entry.AwardName);var badge=new Border{Background=new SolidColorBrush(Color.FromArgb(166,color.R,color.G,color.B)),HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(4),MaxWidth=Math.Max(56,width-48),Padding=new Thickness(7,3,15,3),Child=new TextBlock{Text=entry.AwardName,FontSize=12,FontWeight=FontWeights.Bold,Foreground=Brushes.Black,TextAlignment=TextAlignment.Center,VerticalAlignment=VerticalAlignment.Center,TextTrimming=TextTrimming.CharacterEllipsis}};
// Medal names become 56-unit circles. Other names are clipped after each resize into a ribbon with
// an 8-unit notch in the right edge, which the right padding of 15 keeps clear of the text;
// invariant culture keeps decimal points in the path markup.
if(new[]{"gold","silver","bronze","1st","2nd","3rd"}.Contains(entry.AwardName.ToLowerInvariant())){badge.Width=badge.Height=56;badge.Padding=new Thickness(0);badge.CornerRadius=new CornerRadius(28);badge.BorderThickness=new Thickness(2);badge.BorderBrush=new SolidColorBrush(Color.FromArgb(51,0,0,0));}
else badge.SizeChanged+=delegate{var w=badge.ActualWidth;var h=badge.ActualHeight;badge.Clip=Geometry.Parse($"M0,0 L{w.ToString(CultureInfo.InvariantCulture)},0 L{(w-8).ToString(CultureInfo.InvariantCulture)},{(h/2).ToString(CultureInfo.InvariantCulture)} L{w.ToString(CultureInfo.InvariantCulture)},{h.ToString(CultureInfo.InvariantCulture)} L0,{h.ToString(CultureInfo.InvariantCulture)} Z");};
// Dragging a badge starts a move drag whose payload is the entry Id, in the custom format the
// removal strip reads.
badge.Effect=new DropShadowEffect{BlurRadius=6,ShadowDepth=3,Opacity=.75};badge.PreviewMouseMove+=delegate(object _,MouseEventArgs e){if(e.LeftButton==MouseButtonState.Pressed)DragDrop.DoDragDrop(badge,new DataObject("clubmanager-award-removal",entry.Id),DragDropEffects.Move);};grid.Children.Add(badge);}
var preview=new Button{Content=grid,Padding=new Thickness(0),BorderThickness=new Thickness(0),Background=Brushes.Transparent,ToolTip=cell+" · "+entry.Title+" · "+(entry.Score?.ToString()??"Unscored")};
// An armed award or removal goes straight to Allocate; otherwise the click opens the preview.
preview.Click+=delegate{if(chosen!=null)Allocate(entry,chosen);else Preview(entry.Id);};
var menu=new ContextMenu();var openItem=new MenuItem{Header="Preview image"};openItem.Click+=delegate{Preview(entry.Id);};menu.Items.Add(openItem);
// Clear is disabled for entries without an award.
var clearItem=new MenuItem{Header="Clear award",IsEnabled=entry.AwardName!=""};clearItem.Click+=delegate{Allocate(entry,"");};menu.Items.Add(clearItem);preview.ContextMenu=menu;
var border=new Border{Child=preview,Background=Brushes.Black,BorderBrush=new SolidColorBrush(Color.FromRgb(61,83,99)),BorderThickness=new Thickness(2),CornerRadius=new CornerRadius(7),Margin=new Thickness(5),AllowDrop=true};
// Any string drop is treated as an award name.
border.Drop+=delegate(object _,DragEventArgs e){if(e.Data.GetDataPresent(typeof(string)))Allocate(entry,(string)e.Data.GetData(typeof(string))!);};
photos.Children.Add(border);}}
private void Preview(int id)
{
    // The Ids are captured once, so Previous and Next follow the filtered order from when the
    // preview opened, even after allocations change the grid.
    List<int> order = FilteredEntries().Select(e => e.Id).ToList();
    int current = id;
    Window box = new()
    {
        Title = "Award preview",
        Owner = this,
        Width = 1000,
        Height = 740,
        Background = Brushes.Black,
        Topmost = true,
        WindowStyle = WindowStyle.None,
        ResizeMode = ResizeMode.NoResize,
        WindowStartupLocation = WindowStartupLocation.Manual
    };
    // The 3% and 4% insets with 94% and 92% sizes centre the dialog on the projection screen,
    // topmost like the main window.
    box.SourceInitialized += delegate
    {
        System.Drawing.Rectangle target = main.SelectedProjectionScreen.Bounds;
        _ = SetWindowPos(
            new WindowInteropHelper(box).Handle,
            new IntPtr(-1),
            target.X + (int)(target.Width * 0.03),
            target.Y + (int)(target.Height * 0.04),
            (int)(target.Width * 0.94),
            (int)(target.Height * 0.92),
            64);
    };
    DockPanel root = new() { Margin = new Thickness(15) };

    Image image = new() { Stretch = Stretch.Uniform };
    TextBlock previewAuthor = new() { FontSize = 13, Foreground = Brushes.White, TextAlignment = TextAlignment.Center };
    TextBlock title = new() { Foreground = Brushes.White, FontSize = 22, TextAlignment = TextAlignment.Center };
    // Reloads the current entry from main.Current.Entries on every call so saved awards appear;
    // Single throws unless the Id is present exactly once.
    void Show()
    {
        Entry entry = main.Current.Entries.Single(e => e.Id == current);
        image.Source = MainWindow.Bitmap(Store.Image(main.Current, entry));
        previewAuthor.Text = entry.Author;
        // A null Score leaves an empty segment between the separators.
        title.Text = entry.Title + " · " + entry.Score + " · " + entry.AwardName;
    }

    // Moves within the captured order; stepping past either end does nothing.
    void Move(int delta)
    {
        int position = order.IndexOf(current) + delta;
        if (position >= 0 && position < order.Count)
        {
            current = order[position];
            Show();
        }
    }

    StackPanel header = new();
    // The author line is added only if authors were shown when the preview opened.
    if (authors.IsChecked == true)
    {
        _ = header.Children.Add(previewAuthor);
    }

    _ = header.Children.Add(title);

    WrapPanel awards = new() { HorizontalAlignment = HorizontalAlignment.Center };
    foreach (Award award in main.Current.Base.Awards)
    {
        // These chips allocate straight to the displayed entry without arming chosen; Allocate
        // also re-renders the grid behind.
        _ = awards.Children.Add(Chip(award.Name, () =>
        {
            Allocate(main.Current.Entries.Single(e => e.Id == current), award.Name);
            Show();
        }));
    }

    _ = awards.Children.Add(MainWindow.Button("Clear award", () =>
    {
        Allocate(main.Current.Entries.Single(e => e.Id == current), "");
        Show();
    }, false));
    _ = awards.Children.Add(MainWindow.Button("← Previous", () => Move(-1), false));
    _ = awards.Children.Add(MainWindow.Button("Next →", () => Move(1), false));
    _ = awards.Children.Add(MainWindow.Button("Back to lightbox", box.Close, false));
    _ = header.Children.Add(awards);
    // The header docks at the bottom so the image, added last, fills the remaining space.
    DockPanel.SetDock(header, Dock.Bottom);

    _ = root.Children.Add(header);
    _ = root.Children.Add(image);
    box.Content = root;
    box.KeyDown += delegate(object _, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { box.Close(); }
        if (e.Key == Key.Left) { Move(-1); }
        if (e.Key == Key.Right) { Move(1); }
    };
    Show();
    // ShowDialog blocks until the dialog closes, so Preview returns only after the user goes back.
    _ = box.ShowDialog();
}
}
