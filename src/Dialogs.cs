using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyneVan;

/// <summary>
/// Replacement dialogs: alerts, prompts and action sheets drawn as an overlay inside the
/// calling page instead of the system's. One dialog is shown at a time; the others wait on a
/// gate. When no page of ours can host it (no content page, or a modal page owns the screen)
/// the system dialog is used instead. While a dialog is up, <see cref="HandleBack"/> answers
/// the Back button for it.
/// </summary>
static class Dialogs
{
    /// <summary>
    /// Backdrop is black at about 70% opacity (alpha B3).
    /// </summary>
    static readonly Color Backdrop = Color.FromArgb("#B3000000");
    /// <summary>
    /// One permit: only one in-page dialog exists at a time, and later callers queue in arrival
    /// order.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// These two fields describe the dialog on screen; they are cleared when it closes, so
    /// HandleBack returns false once no dialog is up.
    /// </summary>
    static Action? _onBack;
    static bool _backIsSwallowed;

    // ------------------------------------------------------------------ replacements
    public static Task ShowAlert(this Page page, string title, string message, string cancel = "OK")
    {
        title   = DeviceWords.Fix(title);
        // Titles and messages are reworded for the device; ShowPrompt leaves its button labels as
        // given.
        message = DeviceWords.Fix(message);           // marketing copy names the hardware
        return ShowAsync<bool>(page, false, dismiss => BuildAlert(title, message, null, cancel, dismiss),
                               backCancels: true, topAligned: false, onShown: null,
                               fallback: async () => { await FallbackAlert(page, title, message, cancel); return false; });
    }

    public static Task<bool> ShowAlert(this Page page, string title, string message,
                                       string accept, string cancel)
    {
        title   = DeviceWords.Fix(title);
        message = DeviceWords.Fix(message);
        accept  = DeviceWords.Fix(accept);
        cancel  = DeviceWords.Fix(cancel);
        return ShowAsync(page, false, dismiss => BuildAlert(title, message, accept, cancel, dismiss),
                         backCancels: true, topAligned: false, onShown: null,
                         fallback: () => FallbackAlert(page, title, message, accept, cancel));
    }

    public static Task<string?> ShowPrompt(this Page page, string title, string message,
                                           string accept = "OK", string cancel = "Cancel",
                                           string? placeholder = null, int maxLength = -1,
                                           Keyboard? keyboard = null, string initialValue = "")
    {
        title   = DeviceWords.Fix(title);
        message = DeviceWords.Fix(message);

        // The system prompt focused its field the moment it appeared; a custom sheet must
        // reproduce that or an inline-box edit becomes a two-tap interaction.
        Entry? entry = null;
        // The entry is captured through the out parameter while the card is built, so the focus
        // callback can reach it after the sheet is shown.
        return ShowAsync(page, null, dismiss => BuildPrompt(title, message, accept, cancel,
                                                            placeholder, maxLength, keyboard,
                                                            initialValue, dismiss, out entry),
                         backCancels: !string.IsNullOrEmpty(cancel), topAligned: true,
                         onShown: () => page.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(400),
                             () => { try { entry?.Focus(); } catch { } }),
                         fallback: () => FallbackPrompt(page, title, message, accept, cancel,
                                                        placeholder, maxLength, keyboard, initialValue));
    }

    public static Task<string?> ShowSheet(this Page page, string title, string cancel,
                                          string? destruction, params string[] buttons)
    {
        title = DeviceWords.Fix(title);
        // A null cancel is stored as "", so tapping the backdrop or pressing Back answers ""
        // rather than null.
        var cancelKey = cancel ?? "";                 // a cancelled sheet answers with its cancel text
        return ShowAsync(page, cancelKey,
                         dismiss => BuildSheet(title, cancel, destruction,
                                               buttons ?? Array.Empty<string>(), dismiss),
                         backCancels: true, topAligned: false, onShown: null,
                         fallback: () => FallbackSheet(page, title, cancel, destruction, buttons),
                         backdropCancels: true);
    }

    /// <summary>For pages that hook the Back button themselves: true when a dialog is up and
    /// has taken the press (cancelling it where it can be cancelled).</summary>
    public static bool HandleBack()
    {
        try
        {
            // With no handler and no swallow flag, no dialog is up, and the press goes to the
            // platform.
            if (_onBack is null && !_backIsSwallowed)
                return false;                         // nothing raised here — carry on
            _onBack?.Invoke();                        // swallowed silently when cancelling isn't the answer
            return true;
        }
        catch (Exception ex)
        {
            CrashLog.Record(nameof(Dialogs) + "." + nameof(HandleBack), ex);  // a lost Back, not a page
            return false;                             // let the platform act
        }
    }

    // ------------------------------------------------------------------ the mechanism

    static async Task<T> ShowAsync<T>(Page caller, T cancelled,
                                      Func<Action<T>, View> build, bool backCancels,
                                      bool topAligned, Action? onShown,
                                      Func<Task<T>> fallback, bool backdropCancels = false)
    {
        try
        {
            // Overlays may only be added on the main thread, so a call from another thread hops
            // over and runs again there.
            if (!MainThread.IsMainThread)
                return await MainThread.InvokeOnMainThreadAsync(
                    () => ShowAsync(caller, cancelled, build, backCancels, topAligned,
                                    onShown, fallback, backdropCancels));

            // This check runs before the gate so that an unhostable call never waits behind
            // another dialog to reach the system dialog.
            if (FindTarget(caller) is null)
                return await fallback();              // nothing of ours to host it

            await Gate.WaitAsync();
            try
            {
                // The page may have changed or gained a modal while this call waited, so the
                // target is looked up again.
                var target = FindTarget(caller);      // re-resolve INSIDE the gate
                if (target is null)
                    return await fallback();          // lost the live tree while queued behind another dialog

                // RunContinuationsAsynchronously stops the caller's continuation from running
                // inside a button's Clicked handler, before the cleanup below.
                var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

                // TrySetResult means only the first answer counts; a later tap, Back or
                // Disappearing is ignored.
                Action<T>      resolve = v => tcs.TrySetResult(v);
                Action         cancel  = () => tcs.TrySetResult(cancelled);
                var card    = build(resolve);
                var overlay = BuildOverlay(target, card, topAligned, backdropCancels ? cancel : null);
                var host    = HostFor(target);

                // The host Grid carries whatever row/column structure the page declared. The
                // overlay has none, so it AUTO-SIZES to the area's top-left cell and centres a
                // sliver of the screen. Span it across the whole host.
                Grid.SetRowSpan(overlay,    Math.Max(1, host.RowDefinitions.Count));
                Grid.SetColumnSpan(overlay, Math.Max(1, host.ColumnDefinitions.Count));
                // Added last, the overlay draws above the page's own content and takes its
                // touches.
                host.Add(overlay);                    // topmost child = hit-tested first

                _onBack         = backCancels ? cancel : null;
                _backIsSwallowed = !backCancels;      // no cancel to give: Back is swallowed rather than answered

                // If the host disappears underneath us, its answer is "cancelled" — not a hang.
                EventHandler gone = (_, _) => tcs.TrySetResult(cancelled);
                // Without this, leaving the page while a dialog is up would keep the gate held and
                // block every later dialog.
                target.Disappearing += gone;

                try
                {
                    onShown?.Invoke();
                    return await tcs.Task;
                }
                finally
                {
                    // Cleanup happens before the gate is released, so the next dialog never sees
                    // this one's Back handler.
                    target.Disappearing -= gone;
                    _onBack = null;
                    _backIsSwallowed = false;
                    try { host.Remove(overlay); }
                    catch (Exception ex) { CrashLog.Record(nameof(Dialogs) + ".Remove", ex); }
                }
            }
            finally
            {
                Gate.Release();
            }
        }
        catch (Exception ex)
        {
            CrashLog.Record(nameof(Dialogs), ex);
            // Any failure, including inside the gate, still yields an answer from the system
            // dialog. The gate is released first by the finally block.
            return await fallback();                  // never leave the caller awaiting forever
        }
    }

    /// <returns>The page to host a dialog for, or <c>null</c> if a modal stack owns the screen.</returns>
    static ContentPage? FindTarget(Page caller)
    {
        Page? current = null;
        // The shell's current page is preferred over the caller, since the caller may no longer be
        // on screen.
        try { current = Shell.Current?.CurrentPage; } catch { }
        current ??= caller;

        var modals = current.Navigation?.ModalStack;
        if (modals is { Count: > 0 })
            return null;          // a modally-pushed page owns the screen; its tree is not ours

        // A non-content page such as a tab or flyout container returns null and uses the fallback.
        return current as ContentPage;
    }

    /// <summary>The page's content, converted to a <see cref="Grid"/> if it is not one.</summary>
    static Grid HostFor(ContentPage page)
    {
        // An existing Grid is used as it is; a non-Grid content is wrapped once, and later calls
        // find the new Grid.
        if (page.Content is Grid grid)
            return grid;

        var existing  = page.Content;                                         // ScrollView for most pages
        var scrollY   = (existing as ScrollView)?.ScrollY ?? 0;
        var host      = new DialogLayer { SafeAreaEdges = SafeAreaEdges.None }; // the overlay covers the whole screen

        // The old content must be detached before it can be added to the new host.
        page.Content = null;                                                   // a visual has one parent
        if (existing is not null)
            host.Add(existing);
        page.Content = host;

        // ...and keep its scroll position, which otherwise lands it at the top.
        if (existing is ScrollView kept && scrollY > 0)
            page.Dispatcher.Dispatch(async () =>
            {
                try { await kept.ScrollToAsync(0, scrollY, animated: false); } catch { }
            });

        return host;
    }

    /// <summary>The dimmed backdrop with the card centred (or near the top), sized from the
    /// page's width.</summary>
    static Grid BuildOverlay(ContentPage page, View card, bool topAligned, Action? tapToCancel)
    {
        // Before the first layout Width is -1, so 360 is assumed. Card width is page width minus
        // 48, kept between 240 and 360: a width of 400 gives 352, and 200 gives 240.
        var pageWidth = page.Width > 0 ? page.Width : 360;

        var frame = new Border
        {
            Padding           = new Thickness(20),
            WidthRequest      = Math.Min(360, Math.Max(240, pageWidth - 48)),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions   = topAligned ? LayoutOptions.Start : LayoutOptions.Center,
            Margin            = topAligned ? new Thickness(0, 96, 0, 0) : new Thickness(0),
            Content           = card,
        };

        var overlay = new Grid { BackgroundColor = Backdrop };

        var tap = new TapGestureRecognizer();
        // Even without a cancel action the tap is handled, so touches never reach the page behind.
        tap.Tapped += (_, _) => tapToCancel?.Invoke();    // the backdrop takes every tap; only a sheet cancels on it
        overlay.GestureRecognizers.Add(tap);

        overlay.Add(frame);
        return overlay;
    }

    static Label MakeTitle(string title)
    {
        var label = new Label { Text = title, LineBreakMode = LineBreakMode.WordWrap };
        Style(label, "SubHeadline");
        SemanticProperties.SetHeadingLevel(label, SemanticHeadingLevel.Level1);
        return label;
    }

    static Label MakeMessage(string message)
    {
        var label = new Label { Text = message, LineBreakMode = LineBreakMode.WordWrap };
        Style(label, "Caption");
        return label;
    }

    static Button MakeButton(string text, string? styleKey, Action onClick)
    {
        var button = new Button { Text = text, LineBreakMode = LineBreakMode.WordWrap };
        if (styleKey is not null)
            Style(button, styleKey);
        button.Clicked += (_, _) =>
        {
            // An exception in a button's action is logged, not thrown out of the event handler.
            try { onClick(); } catch (Exception ex) { CrashLog.Record(nameof(Dialogs) + ".Button", ex); }
        };
        return button;
    }

    static void Style(VisualElement element, string key)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var style) == true
            && style is Style s)
            element.Style = s;
    }

    /// <summary>Half the window, at least 160: a reader can always see what the thing is,
    /// but never most of the screen behind it.</summary>
    static double BodyMaxHeight()
    {
        var window = Application.Current?.Windows.FirstOrDefault();
        var height = window is { Height: > 0 } ? window.Height : 640;
        // A 1000-high window gives 500; a 200-high window gives 160. With no window, 640 is
        // assumed, giving 320.
        return Math.Max(160, height * 0.5);
    }

    /// <summary>Title, an optional scrolling body, and one or two buttons. The chrome is shared
    /// so the three sheets cannot drift apart.</summary>
    static View Compose(string title, View? body, View buttons)
    {
        var stack = new Grid { RowSpacing = 12 };
        stack.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        stack.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        stack.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // The title row stays in place but collapses when there is no title, so the body and
        // buttons keep their rows.
        if (!string.IsNullOrEmpty(title))
            stack.Add(MakeTitle(title), 0, 0);

        if (body is not null)
            stack.Add(new ScrollView { Content = body, MaximumHeightRequest = BodyMaxHeight() }, 0, 1);

        stack.Add(buttons, 0, 2);
        return stack;
    }

    static View TwoButtons(string? cancelText, Action cancel, string? acceptText, Action accept)
    {
        bool both = !string.IsNullOrEmpty(cancelText) && !string.IsNullOrEmpty(acceptText);
        if (both)
        {
            var row = new Grid { ColumnSpacing = 12 };
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            row.Add(MakeButton(cancelText!, "ActionCancelButton", cancel), 0, 0);
            row.Add(MakeButton(acceptText!, null, accept), 1, 0);   // the card's one emphasised action
            return row;
        }

        return !string.IsNullOrEmpty(acceptText)
            ? MakeButton(acceptText!, null, accept)
            : MakeButton(cancelText ?? "OK", null, cancel);
    }

    static View BuildAlert(string title, string message, string? accept, string cancel,
                           Action<bool> dismiss)
    {
        bool wantsAccept = !string.IsNullOrEmpty(accept);
        return Compose(title, MakeMessage(message),
                       TwoButtons(cancel, () => dismiss(false),
                                 wantsAccept ? accept : null, () => dismiss(true)));
    }

    static View BuildPrompt(string title, string message, string accept, string cancel,
                            string? placeholder, int maxLength, Keyboard? keyboard,
                            string? initialValue, Action<string?> dismiss, out Entry entry)
    {
        var field = new Entry
        {
            Text        = initialValue ?? "",
            Placeholder = placeholder,
            ReturnType  = ReturnType.Done,
        };
        if (maxLength > 0)
            field.MaxLength = maxLength;
        if (keyboard is not null)
            field.Keyboard = keyboard;
        // Return gives the text; "" stands for empty input, and null is reserved for cancel.
        field.Completed += (_, _) => dismiss(field.Text ?? "");   // Return = the prompt's accept

        entry = field;

        var stack = new VerticalStackLayout { Spacing = 12 };
        if (!string.IsNullOrEmpty(message))
            stack.Add(MakeMessage(message));
        stack.Add(field);

        return Compose(title, stack,
                       TwoButtons(cancel, () => dismiss(null), accept, () => dismiss(field.Text ?? "")));
    }

    /// <summary>Action sheets are the odd one: the caller's button STRINGS are the answer, so
    /// each button reports itself. The destructive choice comes last, in the danger style.</summary>
    static View BuildSheet(string title, string? cancel, string? destruction, string[] buttons,
                           Action<string?> dismiss)
    {
        var options = new VerticalStackLayout { Spacing = 8 };

        foreach (var button in buttons)
        {
            // This copy is the answer the closure reports for its own button.
            var chosen = button;
            options.Add(MakeButton(chosen, "SecondaryButton", () => dismiss(chosen)));
        }

        if (!string.IsNullOrEmpty(destruction))
            options.Add(MakeButton(destruction!, "DangerButton", () => dismiss(destruction)));

        // No cancel text, no Cancel button.
        View cancelButton = string.IsNullOrEmpty(cancel)
            ? new BoxView { HeightRequest = 0, Color = Colors.Transparent }
            : MakeButton(cancel!, "ActionCancelButton", () => dismiss(cancel));

        return Compose(title, options, cancelButton);
    }

    // ------------------------------------------------------------------ what runs when we can't

    static Task FallbackAlert(Page page, string title, string message, string cancel)
        => page.DisplayAlert(title, message, cancel);

    static Task<bool> FallbackAlert(Page page, string title, string message, string accept, string cancel)
        => page.DisplayAlert(title, message, accept, cancel);

    /// <summary>The system prompt, for when no page of ours can host the custom one.</summary>
    static Task<string?> FallbackPrompt(Page page, string title, string message, string accept,
                                        string cancel, string? placeholder, int maxLength,
                                        Keyboard? keyboard, string? initialValue)
        => page.DisplayPromptAsync(title, message, accept, cancel,
                                   placeholder, maxLength, keyboard, initialValue);

    static Task<string?> FallbackSheet(Page page, string title, string? cancel,
                                       string? destruction, string[]? buttons)
#pragma warning disable CA1416
        => page.DisplayActionSheet(title, cancel, destruction, buttons ?? Array.Empty<string>());
#pragma warning restore CA1416

    /// <summary>The grid a page's content is moved into so a dialog overlay can sit above it.</summary>
    sealed class DialogLayer : Grid
    {
    }
}
