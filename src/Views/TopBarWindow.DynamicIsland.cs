/*
 * Drives the top bar's dynamic island: seeking through the media slider, adding a quick to-do
 * inline, a file shelf filled by drag and drop, and turning app state into one of four island
 * layouts. `ApplyIslandState` is the hub. It asks `DynamicIslandPolicy` for a state, compares a
 * surface signature with the last one to decide whether layout must be redone, syncs the lyrics,
 * equalizer, health and monitor services, and then calls one renderer. Shared flags tie the
 * handlers together: the slider flags pass between mouse-down, mouse-move and commit, the shelf's
 * auto-open flags pass between drag begin, drop and drag end, and `_lastAppliedState` tells the
 * equalizer tick which bars to animate. Every shelf change sets `_shelfDirty` and then refreshes
 * the shelf page.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SydaFen.Models;
using SydaFen.Services;
using SydaFen.Services.Appearance;
using SydaFen.Services.Hardware;
using SydaFen.Services.Lyrics;
using SydaFen.Services.Tasks;
using SydaFen.Services.Win32;
using SydaFen.Views;
using ListViewItem = System.Windows.Controls.ListViewItem;

namespace SydaFen.Views;

public partial class TopBarWindow : IComponentConnector
{
	/// <summary>
	/// Only acts when the slider is disabled and a media session is active. It shows a tooltip
	/// saying seeking is not offered; which of two messages appears depends on the session's
	/// source. The tooltip and its timer are created once and reused, and marking the event handled
	/// stops the click here.
	/// </summary>
	private void OnMediaSliderHostMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (IslandMediaSlider.IsEnabled)
		{
			return;
		}
		DesktopLyricsService desktopLyricsService = CurrentLyricsService();
		if (desktopLyricsService != null && desktopLyricsService.HasActiveSession)
		{
			string message = (DesktopLyricsService.IsNetEaseSource(desktopLyricsService.Source) ? "网易云桌面端未开放外部进度拖动接口（支持播放/暂停与切歌）" : "当前播放器未开放系统进度跳转接口（支持播放/暂停与切歌）");
			if (_sliderUnsupportedTip == null)
			{
				_sliderUnsupportedTip = new ToolTip
				{
					PlacementTarget = IslandMediaSliderHost,
					Placement = PlacementMode.Top,
					VerticalOffset = -4.0,
					StaysOpen = false
				};
			}
			_sliderUnsupportedTip.Content = message;
			_sliderUnsupportedTip.IsOpen = true;
			if (_sliderHintTimer == null)
			{
				_sliderHintTimer = new DispatcherTimer(DispatcherPriority.Background)
				{
					Interval = TimeSpan.FromMilliseconds(2200.0)
				};
			}
			// Stopping and restarting restarts the countdown on repeated clicks. Removing the
			// handler before adding it keeps exactly one handler on the reused timer.
			_sliderHintTimer.Stop();
			_sliderHintTimer.Tick -= OnSliderHintTimerTick;
			_sliderHintTimer.Tick += OnSliderHintTimerTick;
			_sliderHintTimer.Start();
			e.Handled = true;
		}
	}

	/// <summary>
	/// Stopping makes the timer fire once per tooltip shown, so the hint closes about 2.2 seconds
	/// after the last click.
	/// </summary>
	private void OnSliderHintTimerTick(object? sender, EventArgs e)
	{
		_sliderHintTimer?.Stop();
		if (_sliderUnsupportedTip != null)
		{
			_sliderUnsupportedTip.IsOpen = false;
		}
	}

	/// <summary>
	/// Sets `_seekingSlider` for any press on an enabled slider. A press on the Thumb is left
	/// unhandled, so the slider's own drag handling works. A press on the track jumps the value to
	/// the pointer and captures the mouse, so moves keep arriving while the pointer is outside the
	/// slider.
	/// </summary>
	private void OnMediaSliderMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (!IslandMediaSlider.IsEnabled)
		{
			return;
		}
		_seekingSlider = true;
		if (IsAncestorOfType<Thumb>(e.OriginalSource as DependencyObject))
		{
			_draggingSliderTrack = false;
			return;
		}
		_draggingSliderTrack = true;
		UpdateMediaSliderFromMouseEvent(e);
		IslandMediaSlider.CaptureMouse();
		e.Handled = true;
	}

	/// <summary>
	/// Only acts during a track drag. The first move seen with the left button up ends and commits
	/// the drag, so the seek still happens if no button-up was handled.
	/// </summary>
	private void OnMediaSliderMouseMove(object sender, MouseEventArgs e)
	{
		if (_seekingSlider && _draggingSliderTrack)
		{
			if (e.LeftButton != MouseButtonState.Pressed)
			{
				FinishSliderDrag(commit: true);
			}
			else
			{
				UpdateMediaSliderFromMouseEvent(e);
			}
		}
	}

	/// <summary>
	/// With commit, `CommitSliderSeek` clears `_seekingSlider` itself. Without commit, the flag is
	/// cleared and no seek is sent.
	/// </summary>
	private void FinishSliderDrag(bool commit)
	{
		_draggingSliderTrack = false;
		if (IslandMediaSlider.IsMouseCaptured)
		{
			IslandMediaSlider.ReleaseMouseCapture();
		}
		if (commit)
		{
			CommitSliderSeek();
		}
		else
		{
			_seekingSlider = false;
		}
	}

	/// <summary>
	/// The `_seekingSlider` guard means a second call after a commit sends no second seek. The
	/// slider value is read as seconds: a value of 95.5 seeks to 1:35.5. The seek is sent without
	/// being awaited, and only when the session can seek and reports a positive duration.
	/// </summary>
	private void CommitSliderSeek()
	{
		if (_seekingSlider)
		{
			_seekingSlider = false;
			DesktopLyricsService desktopLyricsService = CurrentLyricsService();
			if (desktopLyricsService != null && desktopLyricsService.CanSeek && desktopLyricsService.Duration > TimeSpan.Zero)
			{
				_ = desktopLyricsService.SeekAsync(TimeSpan.FromSeconds(IslandMediaSlider.Value));
			}
		}
	}

	/// <summary>
	/// Pressing the toggle while the row is open closes it. Opening always starts with empty text.
	/// </summary>
	private void ToggleInlineTodoInput()
	{
		if (IslandTodoInputRow.Visibility == Visibility.Visible)
		{
			CloseInlineTodoInput();
			return;
		}
		IslandTodoInputRow.Visibility = Visibility.Visible;
		IslandTodoInput.Text = string.Empty;
		ImeActivationHelper.FocusInput(IslandTodoInput);
	}

	/// <summary>
	/// Clears the text and keyboard focus, then hands the window to
	/// `WindowChromeService.RestoreNoActivate`.
	/// </summary>
	private void CloseInlineTodoInput()
	{
		IslandTodoInputRow.Visibility = Visibility.Collapsed;
		IslandTodoInput.Text = string.Empty;
		Keyboard.ClearFocus();
		WindowChromeService.RestoreNoActivate(this);
	}

	/// <summary>
	/// Text that is empty or only whitespace just closes the row. Otherwise a task is created with
	/// a new id, due and planned for today, all-day, normal priority. With no task store, the row
	/// still closes and the to-do page still refreshes.
	/// </summary>
	private void SubmitInlineTodo()
	{
		string title = (IslandTodoInput.Text ?? string.Empty).Trim();
		if (title.Length == 0)
		{
			CloseInlineTodoInput();
			return;
		}
		TaskStore taskStore = App.CurrentApp?.TaskStore;
		if (taskStore != null)
		{
			TaskItem task = new TaskItem(Guid.NewGuid(), title, null, TaskPriority.Normal, DateTime.Today, new List<string>(), new List<SubTaskItem>(), null, TimeSpan.Zero, false, DateTime.Now, null)
			{
				PlannedStart = DateTime.Today,
				AllDay = true
			};
			taskStore.Add(task);
		}
		CloseInlineTodoInput();
		RefreshTodoPage();
	}

	/// <summary>
	/// Returns early on an empty shelf, so no dirty flag is set and no refresh happens.
	/// </summary>
	private void ClearShelfFiles()
	{
		if (_shelfFiles.Count == 0)
		{
			return;
		}
		_shelfFiles.Clear();
		_shelfDirty = true;
		RefreshShelfPage();
	}

	/// <summary>
	/// Returns false when the policy removed nothing, and then the dirty flag and the page are left
	/// untouched.
	/// </summary>
	internal bool RemoveShelfFile(string filePath)
	{
		if (!DynamicIslandPolicy.RemoveShelfPath(_shelfFiles, filePath))
		{
			return false;
		}
		_shelfDirty = true;
		RefreshShelfPage();
		return true;
	}

	/// <summary>
	/// Uses the same add rules as `OnBarDrop` but skips the check that the path exists on disk.
	/// Paths are compared without regard to case, including paths added earlier in the same call.
	/// When the shelf holds `MaxShelfItems`, the oldest entry at index 0 is dropped first, so the
	/// count stays at the cap.
	/// </summary>
	internal void AddShelfFilesForTest(params string[] paths)
	{
		foreach (string path in paths)
		{
			if (!string.IsNullOrWhiteSpace(path) && !_shelfFiles.Any((string p) => p.Equals(path, StringComparison.OrdinalIgnoreCase)))
			{
				if (_shelfFiles.Count >= MaxShelfItems)
				{
					_shelfFiles.RemoveAt(0);
				}
				_shelfFiles.Add(path);
			}
		}
		_shelfDirty = true;
		RefreshShelfPage();
	}

	internal IReadOnlyList<string> ShelfFilesForTest => _shelfFiles;

	/// <summary>
	/// Removes the path only when the policy accepts the drag effect and on-disk state.
	/// </summary>
	internal void CompleteShelfDragOutForTest(string filePath, DragDropEffects effect, bool existsOnDisk)
	{
		if (DynamicIslandPolicy.ShouldRemoveShelfItemAfterDrag(effect, existsOnDisk))
		{
			RemoveShelfFile(filePath);
		}
	}

	/// <summary>
	/// Queues the begin or end work on the window's dispatcher rather than running it inline, and
	/// queues nothing once dispatcher shutdown has begun.
	/// </summary>
	private void OnFileDragStateChanged(bool active)
	{
		if (base.Dispatcher.HasShutdownStarted)
		{
			return;
		}
		base.Dispatcher.BeginInvoke((Action)delegate
		{
			if (active)
			{
				BeginAutoFileDragShelf();
			}
			else
			{
				EndAutoFileDragShelf();
			}
		});
	}

	/// <summary>
	/// Does nothing when the mode is "off", fullscreen suppression is on, or the shelf page is
	/// disabled. `_shelfAutoOpenedByDrag` records that the island was hidden before the drag, which
	/// lets `EndAutoFileDragShelf` close it again. An open clipboard preview is detached before the
	/// shelf page is selected.
	/// </summary>
	internal void BeginAutoFileDragShelf(double? boundsLeft = null, double? boundsTop = null, double? boundsWidth = null, double scale = 1.0)
	{
		if (!(CurrentTopBarMode == "off") && !_fullscreenSuppressed)
		{
			if (!_enabledPages.Contains(DynamicIslandPage.Shelf))
			{
				return;
			}
			_shelfDroppedDuringAutoDrag = false;
			if (!_revealed)
			{
				_shelfAutoOpenedByDrag = true;
			}
			if (_clipboardOpen)
			{
				_clipboardOpen = false;
				DetachIslandClipboardPreview();
			}
			SelectIslandPage(DynamicIslandPage.Shelf);
			if (!_revealed)
			{
				// Screen bounds are used only when all three are given; otherwise the default
				// reveal is used.
				if (boundsLeft.HasValue && boundsTop.HasValue && boundsWidth.HasValue)
				{
					RevealOnScreen(boundsLeft.Value, boundsTop.Value, boundsWidth.Value, scale);
					return;
				}
				Reveal();
			}
		}
	}

	/// <summary>
	/// Only closes an island that this drag opened. A drop during the drag keeps it open. Without a
	/// drop, it stays open if pinned, under the cursor, or holding an anchored popup.
	/// </summary>
	internal void EndAutoFileDragShelf()
	{
		if (_shelfAutoOpenedByDrag)
		{
			_shelfAutoOpenedByDrag = false;
			if (_shelfDroppedDuringAutoDrag)
			{
				_shelfDroppedDuringAutoDrag = false;
			}
			else if (!_islandPinnedOpen && !IsCursorOverPill() && !HasTopBarAnchoredPopupOpen)
			{
				CloseFromPointer();
			}
		}
	}

	/// <summary>
	/// While a shelf item is being dragged out (`_activeShelfOutgoingDragPath` is set), every drop
	/// is refused. File drops get the Copy effect and open the shelf automatically.
	/// </summary>
	private void OnBarDragEnter(object sender, DragEventArgs e)
	{
		if (_activeShelfOutgoingDragPath != null)
		{
			e.Effects = DragDropEffects.None;
			e.Handled = true;
		}
		else
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				e.Effects = DragDropEffects.Copy;
				BeginAutoFileDragShelf();
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}
			e.Handled = true;
		}
	}

	/// <summary>
	/// Applies the same accept rule as drag-enter on every move, so the cursor effect stays
	/// consistent.
	/// </summary>
	private void OnBarDragOver(object sender, DragEventArgs e)
	{
		e.Effects = ((_activeShelfOutgoingDragPath == null && e.Data.GetDataPresent(DataFormats.FileDrop)) ? DragDropEffects.Copy : DragDropEffects.None);
		e.Handled = true;
	}

	/// <summary>
	/// Each path is added only if it is not blank, exists as a file or folder, and is not already
	/// listed (compared without case); at the cap the oldest entry is evicted. The dirty flag, the
	/// shelf page and the reveal happen even if every path was skipped.
	/// `_shelfDroppedDuringAutoDrag` keeps the island open when the drag ends.
	/// </summary>
	private void OnBarDrop(object sender, DragEventArgs e)
	{
		if (_activeShelfOutgoingDragPath != null)
		{
			e.Effects = DragDropEffects.None;
			e.Handled = true;
			return;
		}
		// Data that is not a file list, or an empty list, returns without marking the event
		// handled.
		if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0)
		{
			return;
		}
		foreach (string path in paths)
		{
			if (!string.IsNullOrWhiteSpace(path) && (File.Exists(path) || Directory.Exists(path)) && !_shelfFiles.Any((string p) => p.Equals(path, StringComparison.OrdinalIgnoreCase)))
			{
				if (_shelfFiles.Count >= MaxShelfItems)
				{
					_shelfFiles.RemoveAt(0);
				}
				_shelfFiles.Add(path);
			}
		}
		_shelfDirty = true;
		_shelfDroppedDuringAutoDrag = true;
		SelectIslandPage(DynamicIslandPage.Shelf);
		Reveal();
		RefreshShelfPage();
		e.Handled = true;
	}

	/// <summary>
	/// `_applyingState` blocks re-entry from callbacks raised during rendering, and no calls are
	/// accepted before `_islandInited`.
	/// </summary>
	internal void ApplyIslandState(bool animate = true)
	{
		if (!_islandInited || _applyingState)
		{
			return;
		}
		_applyingState = true;
		try
		{
			App currentApp = App.CurrentApp;
			AppSettings? settings = currentApp?.Settings;
			string mode = DynamicIslandPolicy.NormalizeMode(settings?.TopBarMode);
			DynamicIslandState dynamicIslandState = DynamicIslandPolicy.SelectState(mode, _fullscreenSuppressed, _revealed, HasTopBarAnchoredPopupOpen, _hasToast);
			// Leaving the expanded state closes the playlist and the clipboard preview and drops
			// keyboard focus, so none of them carry into the next expansion.
			if (dynamicIslandState != DynamicIslandState.Expanded)
			{
				_musicPlaylistOpen = false;
				if (_clipboardOpen)
				{
					_clipboardOpen = false;
					DetachIslandClipboardPreview();
				}
				if (IsKeyboardFocusWithin)
				{
					Keyboard.ClearFocus();
				}
				WindowChromeService.RestoreNoActivate(this);
			}
			PomodoroService? pomodoroService = currentApp?.Pomodoro;
			// Missing settings count as showing the pomodoro and media, but each still needs a
			// running timer or an active session.
			bool showPomodoro = (!(settings?.TopIslandShowPomodoro ?? true)) ? false : (pomodoroService != null && pomodoroService.Running);
			DesktopLyricsService? desktopLyricsService = CurrentLyricsService();
			bool media = (!(settings?.TopIslandShowMedia ?? true)) ? false : (desktopLyricsService != null && desktopLyricsService.HasActiveSession);
			bool playing = media && desktopLyricsService!.IsPlaying;
			bool inlineLyrics = playing && (settings?.TopIslandInlineLyrics ?? true);
			SystemInfoService? systemInfoService = currentApp?.SystemInfo;
			// Battery counts as present if there is a snapshot or a percent of zero or above; a
			// negative percent with no snapshot counts as no battery.
			bool battery = systemInfoService != null && (systemInfoService.Snapshot != null || systemInfoService.BatteryPercent >= 0);
			bool isCompactPill = dynamicIslandState == DynamicIslandState.CompactPill;
			bool showExpandedMedia = dynamicIslandState == DynamicIslandState.Expanded && !_clipboardOpen && _currentPage == DynamicIslandPage.Music && _musicPlaylistOpen;
			// Coordinates are rounded to 0.1 DIP, so tiny position jitter does not count as a
			// change. Content flags are recorded only for the state that shows them.
			IslandSurfaceSignature islandSurfaceSignature = new IslandSurfaceSignature(dynamicIslandState, Math.Round(_screenLeftDip, 1), Math.Round(_screenTopDip, 1), Math.Round(_screenWidthDip, 1), battery, isCompactPill && currentApp?.Weather.Current != null, isCompactPill && showPomodoro, isCompactPill && media, isCompactPill && inlineLyrics, dynamicIslandState == DynamicIslandState.Expanded && _clipboardOpen, showExpandedMedia);
			// `surfaceChanged` lets the renderers skip re-laying out the window when nothing
			// visible has moved or changed.
			bool surfaceChanged = !object.Equals(_lastSurfaceSignature, islandSurfaceSignature);
			_lastSurfaceSignature = islandSurfaceSignature;
			SyncLyricsResolutionMode(dynamicIslandState);
			SyncEqualizerTimer(dynamicIslandState, playing);
			// Fast health updates run only while the health page is shown expanded with the
			// clipboard closed.
			CurrentHealthService()?.SetFastDisplayActive(dynamicIslandState == DynamicIslandState.Expanded && _currentPage == DynamicIslandPage.Health && !_clipboardOpen);
			if (dynamicIslandState == DynamicIslandState.Expanded && _currentPage == DynamicIslandPage.SystemMonitor && !_clipboardOpen)
			{
				// The monitor runs only on its own page, and may create a fallback. Any other
				// state deactivates the app's monitor or the fallback.
				CurrentSystemMonitorService(createFallbackIfDetached: true)?.SetActive(active: true);
			}
			else
			{
				(currentApp?.IslandMonitor ?? _sysMonFallback)?.SetActive(active: false);
			}
			switch (dynamicIslandState)
			{
			case DynamicIslandState.FullscreenHidden:
				HideToFullscreen(animate, surfaceChanged);
				UninstallWheelHook();
				break;
			case DynamicIslandState.CompactPill:
				RenderCompactPill(currentApp?.Weather.Current, showPomodoro ? pomodoroService : null, systemInfoService, desktopLyricsService, battery, media, inlineLyrics, animate, surfaceChanged);
				break;
			case DynamicIslandState.Toast:
				RenderToast(animate, surfaceChanged);
				break;
			case DynamicIslandState.Expanded:
				RenderExpandedCard(currentApp, playing, battery, animate, surfaceChanged);
				break;
			}
			// `OnEqualizerTick` reads this to choose which set of bars to animate.
			_lastAppliedState = dynamicIslandState;
			if (dynamicIslandState == DynamicIslandState.CompactPill || dynamicIslandState == DynamicIslandState.Expanded)
			{
				// Queued at Loaded priority, so the hit rectangles are measured after the new
				// layout has been applied.
				base.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)delegate
				{
					RefreshCachedWheelHitRects();
				});
			}
		}
		finally
		{
			// Resetting the flag in `finally` stops an exception from blocking every later update.
			_applyingState = false;
		}
	}

	/// <summary>
	/// Full lyrics are requested only when media is shown, a session is active and playing, and the
	/// policy agrees for this state and page.
	/// </summary>
	private void SyncLyricsResolutionMode(DynamicIslandState state)
	{
		App currentApp = App.CurrentApp;
		if (currentApp != null)
		{
			bool playing = currentApp.Settings.TopIslandShowMedia && currentApp.Lyrics.HasActiveSession && currentApp.Lyrics.IsPlaying;
			bool wanted = DynamicIslandPolicy.ShouldEnableLyricsSync(state, _currentPage, currentApp.Settings.TopIslandInlineLyrics, currentApp.LyricsVisible, playing);
			currentApp.Lyrics.SetFullLyricsWanted(wanted);
		}
	}

	/// <summary>
	/// The ease is frozen, so one instance can be shared by every equalizer animation without being
	/// changed.
	/// </summary>
	private static CubicEase CreateEqEase()
	{
		CubicEase ease = new CubicEase();
		ease.EasingMode = EasingMode.EaseInOut;
		ease.Freeze();
		return ease;
	}

	/// <summary>
	/// The timer runs only while the window is visible, not suppressed, and allowed by the policy,
	/// which also weighs reduced motion. Stopping it snaps the bars back to their resting heights.
	/// </summary>
	private void SyncEqualizerTimer(DynamicIslandState state, bool mediaPlaying)
	{
		if (_eqTimer != null)
		{
			bool runEqualizer = base.IsVisible && !_fullscreenSuppressed && DynamicIslandPolicy.ShouldRunEqualizerAnimation(state, mediaPlaying, ClearGlassService.ReducedMotion);
			if (runEqualizer && !_eqTimer.IsEnabled)
			{
				_eqTimer.Start();
			}
			else if (!runEqualizer && _eqTimer.IsEnabled)
			{
				_eqTimer.Stop();
				ResetEqHeights();
			}
		}
	}

	/// <summary>
	/// Each animation is cleared with null first, because an active animation would override the
	/// resting values set after it.
	/// </summary>
	private void ResetEqHeights()
	{
		EqBarScale1.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		EqBarScale2.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		EqBarScale3.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		EqBarScale4.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		EqBarScale1.ScaleY = 0.4;
		EqBarScale2.ScaleY = 0.8;
		EqBarScale3.ScaleY = 0.6;
		EqBarScale4.ScaleY = 0.35;
		HeadEqScale1.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		HeadEqScale2.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		HeadEqScale3.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		HeadEqScale1.ScaleY = 0.42;
		HeadEqScale2.ScaleY = 0.83;
		HeadEqScale3.ScaleY = 0.58;
		CompactEqScale1.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		CompactEqScale2.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		CompactEqScale3.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		CompactEqScale4.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		CompactEqScale5.BeginAnimation(ScaleTransform.ScaleYProperty, null);
		CompactEqScale1.ScaleY = 0.4;
		CompactEqScale2.ScaleY = 0.85;
		CompactEqScale3.ScaleY = 0.6;
		CompactEqScale4.ScaleY = 0.95;
		CompactEqScale5.ScaleY = 0.5;
	}

	/// <summary>
	/// Each step glides over 220 ms and is capped at 15 frames per second.
	/// </summary>
	private static void AnimateEqScale(ScaleTransform scale, double targetY)
	{
		DoubleAnimation anim = new DoubleAnimation(targetY, TimeSpan.FromMilliseconds(220.0))
		{
			EasingFunction = EqEase
		};
		Timeline.SetDesiredFrameRate(anim, 15);
		scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
	}

	/// <summary>
	/// The step cycles from 0 to 5; step 5 takes the default row. The compact lyric layout uses
	/// five bars at the raw values. The idle pill's four bars and the expanded header's three bars
	/// are remapped to 0.25 + 0.75x, so 0.4 becomes 0.55 and 1.0 stays 1.0, which keeps every bar
	/// at a quarter height or more.
	/// </summary>
	private void OnEqualizerTick(object? sender, EventArgs e)
	{
		_eqStep = (_eqStep + 1) % 6;
		double bar1;
		double bar2;
		double bar3;
		double bar4;
		double bar5;
		switch (_eqStep)
		{
		default:
			(bar1, bar2, bar3, bar4, bar5) = (0.78, 0.56, 0.92, 0.68, 0.84);
			break;
		case 4:
			(bar1, bar2, bar3, bar4, bar5) = (0.64, 1.0, 0.52, 0.76, 0.46);
			break;
		case 3:
			(bar1, bar2, bar3, bar4, bar5) = (0.94, 0.6, 0.86, 0.44, 0.9);
			break;
		case 2:
			(bar1, bar2, bar3, bar4, bar5) = (0.54, 0.82, 0.4, 0.94, 0.64);
			break;
		case 1:
			(bar1, bar2, bar3, bar4, bar5) = (0.86, 0.48, 1.0, 0.62, 0.78);
			break;
		case 0:
			(bar1, bar2, bar3, bar4, bar5) = (0.42, 0.96, 0.58, 0.88, 0.36);
			break;
		}
		if (_lastAppliedState == DynamicIslandState.CompactPill)
		{
			if (IslandCompactLyricPanel.Visibility == Visibility.Visible)
			{
				AnimateEqScale(CompactEqScale1, bar1);
				AnimateEqScale(CompactEqScale2, bar2);
				AnimateEqScale(CompactEqScale3, bar3);
				AnimateEqScale(CompactEqScale4, bar4);
				AnimateEqScale(CompactEqScale5, bar5);
			}
			else
			{
				AnimateEqScale(EqBarScale1, 0.25 + bar1 * 0.75);
				AnimateEqScale(EqBarScale2, 0.25 + bar2 * 0.75);
				AnimateEqScale(EqBarScale3, 0.25 + bar3 * 0.75);
				AnimateEqScale(EqBarScale4, 0.25 + bar4 * 0.75);
			}
		}
		else if (_lastAppliedState == DynamicIslandState.Expanded)
		{
			AnimateEqScale(HeadEqScale1, 0.25 + bar1 * 0.75);
			AnimateEqScale(HeadEqScale2, 0.25 + bar2 * 0.75);
			AnimateEqScale(HeadEqScale3, 0.25 + bar3 * 0.75);
		}
	}

	/// <summary>
	/// Acts only when the surface changed, and turns off hit testing first. With no animation or
	/// reduced motion, the bar is hidden at once and moved 200 up. Otherwise, a visible bar fades
	/// over 150 ms while sliding 64 up over 180 ms; a bar already near transparent is left as it
	/// is.
	/// </summary>
	private void HideToFullscreen(bool animate, bool surfaceChanged)
	{
		if (surfaceChanged)
		{
			base.IsHitTestVisible = false;
			if (!animate || ClearGlassService.ReducedMotion)
			{
				Bar.BeginAnimation(UIElement.OpacityProperty, null);
				Bar.Opacity = 0.0;
				_pillShift.BeginAnimation(TranslateTransform.YProperty, null);
				_pillShift.Y = -200.0;
			}
			else if (Bar.Opacity > 0.01)
			{
				Bar.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.0, TimeSpan.FromMilliseconds(150.0))
				{
					EasingFunction = new CubicEase
					{
						EasingMode = EasingMode.EaseIn
					}
				});
				_pillShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-64.0, TimeSpan.FromMilliseconds(180.0))
				{
					EasingFunction = new CubicEase
					{
						EasingMode = EasingMode.EaseIn
					}
				});
			}
		}
	}

	/// <summary>
	/// Fills the weather, pomodoro and battery content and toggles each section's visibility. In
	/// idle mode, the policy width is replaced by the measured content width plus 30, clamped
	/// between 88 and either the screen width minus 24 or 340 on a narrow or unknown screen.
	/// Example: content measured at 143.2 becomes 144 + 30 = 174.
	/// </summary>
	private void RenderCompactPill(WeatherData? weather, PomodoroService? activePomo, SystemInfoService? sysInfo, DesktopLyricsService? lyrics, bool hasBattery, bool mediaActive, bool showCompactLyric, bool animate, bool surfaceChanged)
	{
		bool hasWeather = weather != null;
		bool hasTimer = activePomo != null;
		IslandStatusDot.Fill = (hasTimer ? PomodoroDotBrush : AccentDotBrush);
		if (hasBattery)
		{
			UpdateBatteryIndicators(sysInfo);
		}
		if (hasWeather)
		{
			IslandWeatherGlyph.Text = FormatWeatherGlyph(weather);
			IslandWeatherTemp.Text = $"{Math.Round(weather.Temperature):0}°";
		}
		if (hasTimer)
		{
			bool isFocus = activePomo.Phase == PomodoroPhase.Focus;
			IslandCompactTomatoIcon.Visibility = (isFocus ? Visibility.Visible : Visibility.Collapsed);
			IslandCompactBreakDot.Visibility = (isFocus ? Visibility.Collapsed : Visibility.Visible);
			IslandCompactPomoText.Foreground = (isFocus ? CompactPomoFocusBrush : CompactPomoBreakBrush);
			IslandCompactPomoText.Text = PomodoroService.Format(activePomo.Remaining);
		}
		if (showCompactLyric)
		{
			UpdateCompactLyricMode(lyrics, activePomo, sysInfo, hasBattery);
		}
		IslandCompactPanel.Visibility = Visibility.Visible;
		IslandToastPanel.Visibility = Visibility.Collapsed;
		IslandExpandedPanel.Visibility = Visibility.Collapsed;
		IslandCompactIdlePanel.Visibility = (showCompactLyric ? Visibility.Collapsed : Visibility.Visible);
		IslandCompactLyricPanel.Visibility = (showCompactLyric ? Visibility.Visible : Visibility.Collapsed);
		IslandCompactBattery.Visibility = (hasBattery ? Visibility.Visible : Visibility.Collapsed);
		IslandCompactWeather.Visibility = (hasWeather ? Visibility.Visible : Visibility.Collapsed);
		IslandEqualizer.Visibility = (mediaActive && !showCompactLyric ? Visibility.Visible : Visibility.Collapsed);
		IslandCompactPomodoro.Visibility = (hasTimer ? Visibility.Visible : Visibility.Collapsed);
		double width = DynamicIslandPolicy.CompactPillWidth(hasWeather, hasTimer, mediaActive, hasToast: false, _screenWidthDip, hasBattery, showCompactLyric);
		if (!showCompactLyric)
		{
			Bar.Padding = new Thickness(12.0, 0.0, 12.0, 0.0);
			IslandCompactIdlePanel.Measure(new Size(double.PositiveInfinity, 24.0));
			double desiredSize = IslandCompactIdlePanel.DesiredSize.Width;
			if (desiredSize > 1.0)
			{
				double maxWidth = ((!double.IsFinite(_screenWidthDip) || _screenWidthDip <= 160.0) ? 340.0 : Math.Max(88.0, _screenWidthDip - 24.0));
				width = Math.Clamp(Math.Ceiling(desiredSize) + 30.0, 88.0, maxWidth);
			}
		}
		else
		{
			Bar.Padding = new Thickness(11.0, 0.0, 11.0, 0.0);
		}
		// The window adds 4 DIP of margin on each side. A width change under 1.5 DIP is ignored to
		// avoid relayout churn.
		bool widthChanged = Math.Abs(base.Width - (width + 8.0)) > 1.5;
		if (surfaceChanged || widthChanged)
		{
			base.Width = width + 8.0;
			base.Height = 28.0;
			// Centers the window on the screen: with a 1920-wide screen at left 0 and a window of
			// 182, Left = (1920 − 182) / 2 = 869.
			base.Left = _screenLeftDip + (_screenWidthDip - base.Width) / 2.0;
			base.Top = _screenTopDip;
			Bar.Height = 24.0;
			Bar.CornerRadius = new CornerRadius(12.0);
			Bar.Margin = new Thickness(4.0, 2.0, 4.0, 2.0);
			base.IsHitTestVisible = true;
			RevealSurface(targetY: 0.0, animate);
			// The pill background is reapplied only on a surface change, not on a width-only
			// change.
			if (surfaceChanged)
			{
				ApplyPillBackground();
			}
		}
	}
}
