/*
 * Embeds another process's top-level window into a WinForms panel under a toolbar that shows the
 * game title, a status line and a button that ends the session. Attach accepts the window only if
 * it belongs to the given process and that process runs the remote-play runtime executable. It
 * then swaps the window's standalone style bits for the child style, reparents it into the screen
 * panel and sizes it. Resizing the screen resizes the window. Dispose undoes the embedding and
 * restores the saved style.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace TelviRel.Windows {

/// <summary>
/// gameWindow is zero whenever nothing is embedded, and both ResizeGame and Detach check it. Attach
/// saves originalStyle and Detach restores it.
/// </summary>
internal sealed class GamePresentation : Panel { private const int WindowStyle = -16; private const int ChildWindow = 0x40000000; private const int StandaloneStyles = unchecked((int)0x80CF0000); private const uint PositionFlags = 0x0014; private readonly Panel screen; private readonly Label status; private readonly Button finish; private IntPtr gameWindow; private int originalStyle;
[DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId); [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr window, IntPtr parent); [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr window); [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index); [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr window, int index, int value); [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags); [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int command);
/// <summary>
/// Each Fill control is added before its Top or Right neighbour, so the toolbar keeps its 64-pixel
/// strip and the screen fills the rest. The button only invokes the owner's stop callback.
/// </summary>
public GamePresentation(string game, Form owner, Action stop) { Dock = DockStyle.Fill; BackColor = Color.FromArgb(10, 12, 25); ForeColor = Color.FromArgb(245, 244, 255); Font = owner.Font; screen = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black }; screen.Resize += (sender, args) => ResizeGame(false); Controls.Add(screen); Panel toolbar = new Panel { Dock = DockStyle.Top, Height = 64, Padding = new Padding(22, 9, 18, 9), BackColor = Color.FromArgb(20, 23, 40) }; finish = new RoundedButton { Dock = DockStyle.Right, Width = 164, Text = "Завершить сеанс" }; finish.Click += (sender, args) => stop(); Label title = new Label { Text = game, Dock = DockStyle.Top, Height = 23, AutoEllipsis = true, Font = new Font(owner.Font, FontStyle.Bold) }; status = new Label { Text = "Открываем игровой экран…", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(166, 170, 193), AutoEllipsis = true }; Panel text = new Panel { Dock = DockStyle.Fill }; text.Controls.Add(status); text.Controls.Add(title); toolbar.Controls.Add(text); toolbar.Controls.Add(finish); Controls.Add(toolbar); }
/// <summary>
/// Both strings must parse to positive numbers, so "0" or "-5" is rejected. In a 32-bit process,
/// handles above int.MaxValue are refused before building an IntPtr. If reparenting fails, the old
/// style is restored. If sizing fails, Detach undoes everything.
/// </summary>
public bool Attach(string handle, string processId) { long pointer; int owner; if (!long.TryParse(handle, out pointer) || pointer <= 0 || !int.TryParse(processId, out owner) || owner <= 0) return false; if (IntPtr.Size == 4 && pointer > int.MaxValue) return false; IntPtr game = new IntPtr(pointer); uint actualProcess; if (GetWindowThreadProcessId(game, out actualProcess) == 0 || (int)actualProcess != owner || !IsRuntime(owner)) return false; originalStyle = GetWindowLong(game, WindowStyle); SetWindowLong(game, WindowStyle, (originalStyle & ~StandaloneStyles) | ChildWindow); SetParent(game, screen.Handle); if (GetParent(game) != screen.Handle) { SetWindowLong(game, WindowStyle, originalStyle); return false; } gameWindow = game; if (ResizeGame(true)) return true; Detach(); return false; }
/// <summary>
/// A process that has exited, cannot be read, or has an unreadable module counts as not the
/// runtime. The path check is a case-insensitive suffix match on the full executable path.
/// </summary>
private static bool IsRuntime(int pid) { try { using (Process process = Process.GetProcessById(pid)) return process.MainModule.FileName.EndsWith("\\runtime\\remote-play\\chiaki.exe", StringComparison.OrdinalIgnoreCase); } catch (ArgumentException) { return false; } catch (InvalidOperationException) { return false; } catch (Win32Exception) { return false; } }
/// <summary>
/// Fills the screen's client area from 0,0. Extra flags are added only when reveal is true, which
/// happens on the first sizing in Attach.
/// </summary>
private bool ResizeGame(bool reveal) { if (gameWindow == IntPtr.Zero) return false; uint flags = PositionFlags | (reveal ? 0x0060u : 0u); return SetWindowPos(gameWindow, IntPtr.Zero, 0, 0, screen.ClientSize.Width, screen.ClientSize.Height, flags); }
/// <summary>
/// Clears gameWindow first, so later resizes or a second Detach do nothing. It skips the Win32
/// calls if the screen has no handle or no longer parents the window. Otherwise it hides the
/// window, moves it back to the desktop and restores its style.
/// </summary>
private void Detach() { IntPtr game = gameWindow; gameWindow = IntPtr.Zero; if (game == IntPtr.Zero || !screen.IsHandleCreated || GetParent(game) != screen.Handle) return; ShowWindowAsync(game, 0); SetParent(game, IntPtr.Zero); SetWindowLong(game, WindowStyle, originalStyle); }
/// <summary>
/// SetEnding disables the button so stop is not requested twice. ShowStopError enables it again so
/// the user can retry.
/// </summary>
public void SetStatus(string text) { status.Text = text; } public void SetEnding() { finish.Enabled = false; SetStatus("Завершаем сеанс…"); } public void ShowStopError(string text) { finish.Enabled = true; SetStatus(text); }
/// <summary>
/// Detach runs before base disposal, while the screen handle still exists for its parent check.
/// </summary>
protected override void Dispose(bool disposing) { if (disposing) Detach(); base.Dispose(disposing); }

}

}
