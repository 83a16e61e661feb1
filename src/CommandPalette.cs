/*
 * Search dialog over a fixed list of workspace commands. Typing re-runs Filter, which rebuilds the
 * owner-drawn list and preselects the first match. Arrow keys in the search box move that
 * selection. Enter or a double-click goes through SelectCommand, which closes the form and then
 * runs the chosen action. Esc closes the form without running anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
namespace Zenvora.Desktop;
internal sealed record WorkspaceCommand(string Label,string Detail,string Shortcut,Action Run);
internal sealed class CommandPalette:Form{
/// <summary>
/// Copied once in the constructor; filtering only changes the ListBox contents, never this array.
/// </summary>
private readonly WorkspaceCommand[] commands;
private readonly TextBox search=new(){Dock=DockStyle.Top,PlaceholderText="Bir sayfa veya araç ara…",Font=new Font("Segoe UI",13),Margin=new Padding(0,0,0,12)};
/// <summary>
/// Fixed 58-pixel rows leave room for DrawCommand's title line and the smaller detail line below
/// it.
/// </summary>
private readonly ListBox results=new(){Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,Font=new Font("Segoe UI",11),DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=58,IntegralHeight=false};
/// <summary>
/// The Fill control is added before the bottom and top ones because WinForms docks later-added
/// controls first; in any other order the list would cover the help label and search panel.
/// </summary>
internal CommandPalette(IEnumerable<WorkspaceCommand> items){commands=items.ToArray();Text="Üniversiten • Hızlı erişim";ClientSize=new(570,440);MinimumSize=new(420,300);StartPosition=FormStartPosition.CenterParent;ShowInTaskbar=false;MaximizeBox=false;MinimizeBox=false;BackColor=Color.White;Padding=new(18);KeyPreview=true;Label help=new(){Dock=DockStyle.Bottom,Height=28,ForeColor=Color.FromArgb(100,110,125),Text="↑ ↓ seç    Enter aç    Esc kapat",TextAlign=ContentAlignment.MiddleLeft,Font=new("Segoe UI",9)};Panel searchPanel=new(){Dock=DockStyle.Top,Height=45};searchPanel.Controls.Add(search);Controls.Add(results);Controls.Add(help);Controls.Add(searchPanel);search.TextChanged+=(_,_)=>Filter();search.KeyDown+=SearchKeyDown;results.KeyDown+=ResultsKeyDown;results.DoubleClick+=(_,_)=>SelectCommand();results.DrawItem+=DrawCommand;Shown+=(_,_)=>search.Focus();Filter();}
/// <summary>
/// An empty query matches every command, since IndexOf with an empty string returns 0. Turkish
/// comparison ignores case and diacritics, so "ozet" matches "Özet".
/// </summary>
private void Filter(){string query=search.Text.Trim();results.BeginUpdate();results.Items.Clear();foreach(WorkspaceCommand command in commands.Where(command=>CultureInfo.GetCultureInfo("tr-TR").CompareInfo.IndexOf(command.Label+" "+command.Detail,query,CompareOptions.IgnoreCase|CompareOptions.IgnoreNonSpace)>=0))results.Items.Add(command);if(results.Items.Count>0)results.SelectedIndex=0;results.EndUpdate();}
/// <summary>
/// Clamp keeps arrow navigation in range: Up on row 0 stays at 0, and Down on the last row stays
/// there.
/// </summary>
private void SearchKeyDown(object? sender,KeyEventArgs e){if(e.KeyCode==Keys.Down||e.KeyCode==Keys.Up){if(results.Items.Count>0)results.SelectedIndex=Math.Clamp(results.SelectedIndex+(e.KeyCode==Keys.Down?1:-1),0,results.Items.Count-1);e.Handled=true;e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Enter){SelectCommand();e.Handled=true;e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Escape){Close();e.Handled=true;e.SuppressKeyPress=true;}}
private void ResultsKeyDown(object? sender,KeyEventArgs e){if(e.KeyCode==Keys.Enter){SelectCommand();e.Handled=true;e.SuppressKeyPress=true;}else if(e.KeyCode==Keys.Escape){Close();e.Handled=true;e.SuppressKeyPress=true;}}
/// <summary>
/// Returns without doing anything when no row is selected, for example when the filter matched
/// nothing.
/// </summary>
private void SelectCommand(){if(results.SelectedItem is not WorkspaceCommand command)return;Close();command.Run();}
/// <summary>
/// The title stops 115 pixels short of the right edge, which leaves room for the 94-pixel
/// right-aligned shortcut. NoPrefix keeps ampersands literal instead of treating them as mnemonics.
/// </summary>
private void DrawCommand(object? sender,DrawItemEventArgs e){if(e.Index<0||results.Items[e.Index] is not WorkspaceCommand command)return;using SolidBrush back=new((e.State&DrawItemState.Selected)!=0?Color.FromArgb(235,240,249):Color.White);e.Graphics.FillRectangle(back,e.Bounds);Rectangle title=new(e.Bounds.X+10,e.Bounds.Y+6,e.Bounds.Width-115,24);TextRenderer.DrawText(e.Graphics,command.Label,results.Font,title,Color.FromArgb(27,38,56),TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis);using Font small=new("Segoe UI",9);TextRenderer.DrawText(e.Graphics,command.Detail,small,new Rectangle(title.X,e.Bounds.Y+31,e.Bounds.Width-22,21),Color.FromArgb(95,108,126),TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis);TextRenderer.DrawText(e.Graphics,command.Shortcut,small,new Rectangle(e.Bounds.Right-105,e.Bounds.Y+9,94,22),Color.FromArgb(95,108,126),TextFormatFlags.Right|TextFormatFlags.NoPrefix);}}
