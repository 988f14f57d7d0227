/*
 * Draws a layered head picture into this grid and moves its body, eyes and glint layers once per
 * rendered frame to follow a mood. The mood comes from the posed mood, then the shared per-profile
 * mood, then the working flag. When the mood changes, SyncMood precomputes the samples for one
 * loop, plus a frame list for the Matrix theme, and hooks the rendering event. OnRendering then
 * samples that loop by elapsed time, blends in from the previous pose or eases back to rest, and
 * writes the result through ApplyPose. In still mode, or while unloaded, no frames run, and a
 * single fixed frame is shown instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Taltedex.Core.Heads;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using IxdaZo.Services;
using Windows.UI.ViewManagement;

namespace IxdaZo.Features.Heads;

public sealed class AnimatedHeadFace : Grid
{
    /// <summary>
    /// Durations in seconds: the blend into a new mood (shorter for one-shot acts) and the ease
    /// back to rest.
    /// </summary>
    private const double BridgeDuration = 0.22;
    private const double OnceBridgeDuration = 0.12;
    private const double SettleDuration = 0.3;

    /// <summary>
    /// Captured on the creating thread, so that mood notifications raised on other threads can be
    /// marshalled back to it.
    /// </summary>
    private readonly DispatcherQueue _queue;
    private Head _head;
    private double _side;
    /// <summary>
    /// Explicit dark or light choice; null means follow the element's actual theme.
    /// </summary>
    private bool? _dark;
    private bool _pageUnknown;
    private string _profile;
    private BotMood? _posedMood;
    private bool _working;
    private HeadDrawing.LayeredHead _layered;
    /// <summary>
    /// Cache key of the drawn layers; an empty value forces the next RebuildLayers to redraw.
    /// </summary>
    private string _drawnKey = "";
    private bool _isLoaded;
    /// <summary>
    /// Tracks the rendering subscription so that it is never added twice or removed when absent.
    /// </summary>
    private bool _renderingHooked;

    private BotMood? _activeMood;
    private FaceLoop _loop;
    private List<FaceSample> _samples;
    private List<FaceJelly> _wobble;
    private MatrixAct _matrixAct;
    private List<MatrixActFrame> _matrixFrames;
    /// <summary>
    /// Last pose drawn into the Matrix image, so an unchanged pose skips regenerating the SVG.
    /// </summary>
    private MatrixActPose? _lastMatrixPose;
    /// <summary>
    /// Time origin of the current act, in NowSeconds units; elapsed time into the loop is measured
    /// from it.
    /// </summary>
    private double _actBegin;
    private bool _actOnce;
    private FaceBody _currentBody = FaceBody.Rest;
    private FaceEyes _currentEyes = FaceEyes.Rest;
    private FaceJelly _currentJelly = FaceJelly.Rest;
    private double _currentGlintOpacity;
    /// <summary>
    /// Snapshot of the pose at the moment a new mood began, blended toward the live pose over
    /// _bridgeDuration.
    /// </summary>
    private bool _bridging;
    private double _bridgeBegin;
    private double _bridgeDuration;
    private FaceBody _bridgeFromBody;
    private FaceEyes _bridgeFromEyes;
    private FaceJelly _bridgeFromJelly;
    private double _bridgeFromGlintOpacity;
    /// <summary>
    /// Snapshot of the pose when the mood cleared, faded to rest over SettleDuration.
    /// </summary>
    private bool _settling;
    private double _settleBegin;
    private FaceBody _settleFromBody;
    private FaceEyes _settleFromEyes;
    private FaceJelly _settleFromJelly;
    private double _settleFromGlintOpacity;

    /// <summary>
    /// The layers are drawn right away, so the control shows a picture before it loads; animation
    /// starts only after Loaded.
    /// </summary>
    public AnimatedHeadFace(Head head, double side, bool? dark = null, bool pageUnknown = false)
    {
        _queue = DispatcherQueue.GetForCurrentThread();
        _head = head;
        _side = side;
        _dark = dark;
        _pageUnknown = pageUnknown;

        Width = Height = side;
        IsHitTestVisible = false;

        ActualThemeChanged += (_, _) => RebuildLayers();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        RebuildLayers();
    }

    /// <summary>
    /// True when automation is on or system animations are disabled. If UISettings throws, the
    /// control animates rather than freezing.
    /// </summary>
    public static bool IsStillMode
    {
        get
        {
            if (Services.Automation.Enabled) return true;
            try
            {
                return !new UISettings().AnimationsEnabled;
            }
            catch
            {
                return false;
            }
        }
    }

    public Head Head
    {
        get => _head;
        set
        {
            if (_head == value) return;
            _head = value;
            // Clearing the key makes RebuildLayers redraw even when the size, theme and scale are
            // unchanged.
            _drawnKey = "";
            RebuildLayers();
            _samples = null;
            SyncMood();
        }
    }

    public string Profile
    {
        get => _profile;
        set
        {
            // An empty profile is stored as null, so it never looks up a shared mood.
            var next = string.IsNullOrEmpty(value) ? null : value;
            if (_profile == next) return;
            _profile = next;
            SyncMood();
        }
    }

    public BotMood? PosedMood
    {
        get => _posedMood;
        set
        {
            if (_posedMood == value) return;
            _posedMood = value;
            SyncMood();
        }
    }

    public bool Working
    {
        get => _working;
        set
        {
            if (_working == value) return;
            _working = value;
            SyncMood();
        }
    }

    /// <summary>
    /// Priority: an explicit posed mood, then the profile's shared mood, then Thinking while
    /// working, otherwise none.
    /// </summary>
    private BotMood? EffectiveMood
    {
        get
        {
            if (_posedMood is { } posed) return posed;
            var profileMood = _profile != null ? BotMoods.Shared.MoodFor(_profile) : null;
            if (profileMood is { } mood) return mood;
            return _working ? BotMood.Thinking : null;
        }
    }

    /// <summary>
    /// A page of unknown brightness yields null whatever the theme. Otherwise the explicit value
    /// wins over ActualTheme.
    /// </summary>
    private bool? EffectiveDark => _pageUnknown ? null : _dark ?? ActualTheme == ElementTheme.Dark;

    /// <summary>
    /// Falls back to 2.0 before the element has a XamlRoot.
    /// </summary>
    private double Scale => XamlRoot?.RasterizationScale ?? 2.0;

    private static double NowSeconds() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = true;
        // Removing the handler first keeps repeated Loaded events from subscribing twice.
        BotMoods.Shared.Changed -= OnMoodChanged;
        BotMoods.Shared.Changed += OnMoodChanged;
        RebuildLayers();
        SyncMood();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _isLoaded = false;
        BotMoods.Shared.Changed -= OnMoodChanged;
        StopRendering();
        _activeMood = null;
    }

    private void OnMoodChanged(string profile)
    {
        if (_profile == null || !string.Equals(_profile, profile, StringComparison.Ordinal)) return;
        // Runs at once on the owning thread; otherwise it queues SyncMood onto the UI thread.
        if (_queue == null || _queue.HasThreadAccess)
            SyncMood();
        else
            _queue.TryEnqueue(SyncMood);
    }

    private void RebuildLayers()
    {
        var dark = EffectiveDark;
        var scale = Scale;
        // The scale is part of the key, so moving to a monitor with a different DPI redraws at the
        // new resolution.
        var key = $"{HeadPicture.Key(_head, _side, dark)}|{scale}";
        if (key == _drawnKey && _layered != null) return;

        _drawnKey = key;
        // The new layers carry a fresh Matrix image, so the pose cache must not suppress the first
        // draw.
        _lastMatrixPose = null;
        _layered = HeadDrawing.DrawLayered(_head, _side, scale, dark);
        Children.Clear();
        Children.Add(_layered.Root);

        if (IsStillMode)
        {
            ApplyStillFrame(EffectiveMood);
            return;
        }
        // Reapplies the last pose to the fresh layers so a theme change does not snap the face to
        // rest mid-animation.
        ApplyPose(_currentBody, _currentEyes, _currentJelly, null, _currentGlintOpacity);
    }

    private void SyncMood()
    {
        if (_layered == null) RebuildLayers();
        var mood = EffectiveMood;

        if (IsStillMode)
        {
            StopRendering();
            _activeMood = mood;
            _settling = false;
            _bridging = false;
            ApplyStillFrame(mood);
            return;
        }

        // Clearing the active mood means that the SyncMood run from OnLoaded rebuilds the samples
        // rather than skipping them as unchanged.
        if (!_isLoaded)
        {
            _activeMood = null;
            return;
        }

        var now = NowSeconds();

        if (mood == null)
        {
            // A face that is still displaced eases back to rest instead of jumping there.
            if (_activeMood != null && !IsAtRest())
            {
                _activeMood = null;
                _bridging = false;
                _settling = true;
                _settleBegin = now;
                _settleFromBody = _currentBody;
                _settleFromEyes = _currentEyes;
                _settleFromJelly = _currentJelly;
                _settleFromGlintOpacity = _currentGlintOpacity;
                StartRendering();
                return;
            }

            // A settle already in progress is left to finish in OnRendering.
            if (!_settling)
            {
                _activeMood = null;
                StopRendering();
                ApplyRest();
            }
            return;
        }

        // The same mood with samples already built leaves the running loop untouched.
        if (_activeMood == mood && _samples != null) return;

        var hasPrior = _activeMood != null || _settling;
        _activeMood = mood;
        _settling = false;

        var live = mood.Value;
        var themeBase = 1;
        // The string hash is randomized per process in .NET, so a profile's variation can differ
        // between runs. Multiplying the mood by 31 and XORing gives each mood its own seed.
        var seed = (_profile?.GetHashCode(StringComparison.Ordinal) ?? _head.Seed) ^ ((int)live * 31);
        var loop = new FaceLoop(live, themeBase, seed);
        _loop = loop;
        _actOnce = live.IsOnce();
        _samples = loop.SoftSamples(_actOnce);
        _wobble = FaceJelly.Follow(_samples, loop.Period, _actOnce);
        if (_head.Theme == HeadTheme.Matrix)
        {
            var design = MatrixDesign.Of(_head);
            _matrixAct = MatrixAct.Make(live, design);
            _matrixFrames = _matrixAct.SampleFrames(loop);
        }
        else
        {
            _matrixAct = null;
            _matrixFrames = null;
        }
        // For a profile-driven mood, the act is timed from the moment BotMoods reports for that
        // profile, falling back to now.
        _actBegin = _posedMood == null && _profile != null
            ? BotMoods.Shared.Since(_profile) ?? now
            : now;

        // A bridge is needed whenever the face is away from rest or a mood or settle was running,
        // so the new loop does not start with a jump.
        if (hasPrior || !IsAtRest())
        {
            _bridging = true;
            _bridgeBegin = now;
            _bridgeDuration = _actOnce ? OnceBridgeDuration : BridgeDuration;
            _bridgeFromBody = _currentBody;
            _bridgeFromEyes = _currentEyes;
            _bridgeFromJelly = _currentJelly;
            _bridgeFromGlintOpacity = _currentGlintOpacity;
        }
        else
        {
            _bridging = false;
        }

        StartRendering();
    }

    /// <summary>
    /// Eye values are not checked here, so a face whose only offset is in the eyes counts as at
    /// rest.
    /// </summary>
    private bool IsAtRest() =>
        Math.Abs(_currentBody.X) < 1e-4 && Math.Abs(_currentBody.Y) < 1e-4
        && Math.Abs(_currentBody.Roll) < 1e-3 && Math.Abs(_currentBody.Turn) < 1e-3
        && Math.Abs(_currentBody.Tip) < 1e-3 && Math.Abs(_currentBody.Squash) < 1e-4
        && Math.Abs(_currentJelly.Squash) < 1e-4 && Math.Abs(_currentJelly.Lean) < 1e-4
        && _currentGlintOpacity < 1e-3;

    private void StartRendering()
    {
        if (_renderingHooked) return;
        _renderingHooked = true;
        CompositionTarget.Rendering += OnRendering;
    }

    private void StopRendering()
    {
        if (!_renderingHooked) return;
        _renderingHooked = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object sender, object e)
    {
        if (!_isLoaded || IsStillMode || _layered == null)
        {
            StopRendering();
            return;
        }

        var now = NowSeconds();

        if (_settling)
        {
            // Example: 0.15 s after the settle begins, progress is 0.15 / 0.3 = 0.5, which then
            // passes through the quintic curve.
            var progress = (now - _settleBegin) / SettleDuration;
            if (progress >= 1)
            {
                _settling = false;
                StopRendering();
                ApplyRest();
                return;
            }
            var k = FaceBody.Quintic(progress);
            var settleBody = _settleFromBody.MixedShortest(FaceBody.Rest, k);
            var settleEyes = _settleFromEyes.Mixed(FaceEyes.Rest, k);
            // The jelly and glint values shrink linearly toward zero by the eased factor.
            var settleJelly = new FaceJelly(
                _settleFromJelly.Squash * (1 - k),
                _settleFromJelly.Lean * (1 - k));
            var settleGlintOpacity = _settleFromGlintOpacity * (1 - k);
            ApplyPose(settleBody, settleEyes, settleJelly, MatrixGlintFrame.For(settleBody), settleGlintOpacity);
            return;
        }

        // Stops the frame loop if no mood is being animated and no settle is running.
        if (_activeMood == null || _loop == null || _samples == null || _wobble == null)
        {
            StopRendering();
            return;
        }

        // Clamped at zero, because a time origin reported by BotMoods can lie slightly ahead of
        // now.
        var elapsed = Math.Max(0, now - _actBegin);
        var pose = FaceLoop.Interpolated(_samples, elapsed, _loop.Period, _actOnce);
        var body = pose.Body;
        var eyes = pose.Eyes;
        var jelly = FaceJelly.Interpolated(_wobble, _samples, elapsed, _loop.Period, _actOnce);
        var glintOpacity = _head.Theme == HeadTheme.Matrix ? 1.0 : 0.0;
        MatrixGlintFrame? glint = _head.Theme == HeadTheme.Matrix ? MatrixGlintFrame.For(body) : null;

        if (_head.Theme == HeadTheme.Matrix && _matrixFrames is { Count: > 0 } matrixFrames)
        {
            // A one-shot act holds its last frame; a loop wraps. Example: with a 2 s period, 5
            // frames and 3.0 s elapsed in a loop, the phase is 1.0 and the index is (1.0 / 2) × 4
            // = 2.
            var phase = _actOnce ? Math.Clamp(elapsed, 0.0, _loop.Period) : elapsed % _loop.Period;
            if (phase < 0) phase += _loop.Period;
            var idx = Math.Clamp((int)((phase / Math.Max(_loop.Period, 1e-6)) * (matrixFrames.Count - 1)), 0, matrixFrames.Count - 1);
            var frame = matrixFrames[idx];
            jelly = frame.Elastic;
            glint = frame.Glint;
            ApplyMatrixPose(frame.Pose);
        }

        // The live pose is blended from the snapshot. Example: with a 0.22 s bridge, 0.11 s in
        // gives progress 0.5 before easing.
        if (_bridging)
        {
            var progress = (now - _bridgeBegin) / _bridgeDuration;
            if (progress >= 1)
                _bridging = false;
            else
            {
                var k = FaceBody.Quintic(progress);
                body = _bridgeFromBody.MixedShortest(body, k);
                eyes = _bridgeFromEyes.Mixed(eyes, k);
                jelly = new FaceJelly(
                    _bridgeFromJelly.Squash + (jelly.Squash - _bridgeFromJelly.Squash) * k,
                    _bridgeFromJelly.Lean + (jelly.Lean - _bridgeFromJelly.Lean) * k);
                // Under the Matrix theme the glint fades in from its snapshot opacity toward 1;
                // otherwise it fades toward 0.
                glintOpacity = _bridgeFromGlintOpacity + (glintOpacity - _bridgeFromGlintOpacity) * k;
            }
        }

        ApplyPose(body, eyes, jelly, glint, glintOpacity);

        // A one-shot act ends after one period and snaps to rest, with no settle phase.
        if (_actOnce && elapsed >= _loop.Period)
        {
            _activeMood = null;
            _bridging = false;
            _settling = false;
            StopRendering();
            ApplyRest();
        }
    }

    /// <summary>
    /// Shows one fixed frame with the body and jelly at rest. The mood changes only the eyes, or
    /// the Matrix picture under that theme.
    /// </summary>
    private void ApplyStillFrame(BotMood? mood)
    {
        if (_layered == null) return;
        _currentBody = FaceBody.Rest;
        _currentJelly = FaceJelly.Rest;
        _currentGlintOpacity = 0;
        if (mood.HasValue)
        {
            var live = mood.Value;
            if (_head.Theme == HeadTheme.Matrix)
            {
                var act = MatrixAct.Make(live, MatrixDesign.Of(_head));
                ApplyMatrixPose(act.Still);
                _currentEyes = FaceEyes.Rest;
            }
            else
            {
                _currentEyes = FaceRoutines.Still(live, 1);
            }
        }
        else
        {
            if (_head.Theme == HeadTheme.Matrix) ApplyMatrixPose(MatrixActPose.Look);
            _currentEyes = FaceEyes.Rest;
        }
        ApplyPose(_currentBody, _currentEyes, _currentJelly, null, 0);
    }

    private void ApplyRest()
    {
        _currentBody = FaceBody.Rest;
        _currentEyes = FaceEyes.Rest;
        _currentJelly = FaceJelly.Rest;
        _currentGlintOpacity = 0;
        if (_head.Theme == HeadTheme.Matrix) ApplyMatrixPose(MatrixActPose.Look);
        ApplyPose(_currentBody, _currentEyes, _currentJelly, null, 0);
    }

    /// <summary>
    /// Swaps the Matrix image for an SVG of the pose. Example: side 48 at scale 1.5 renders at 72
    /// px, and the size never goes below 16 px.
    /// </summary>
    private void ApplyMatrixPose(MatrixActPose pose)
    {
        var image = _layered?.MatrixImage;
        if (image == null) return;
        if (_lastMatrixPose == pose) return;
        _lastMatrixPose = pose;

        var dark = EffectiveDark ?? false;
        var renderPx = Math.Max(16, (int)Math.Ceiling(_side * Scale));
        var svg = MatrixActSvg.Svg(_head, _side, dark, pose);
        image.Source = HeadDrawing.SvgSource(svg, renderPx);
    }

    /// <summary>
    /// The pose is recorded before the layer check, so later bridges and settles start from it even
    /// when nothing is drawn.
    /// </summary>
    private void ApplyPose(FaceBody body, FaceEyes eyes, FaceJelly jelly, MatrixGlintFrame? glint, double glintOpacity)
    {
        _currentBody = body;
        _currentEyes = eyes;
        _currentJelly = jelly;
        _currentGlintOpacity = glintOpacity;
        var images = _layered;
        if (images == null) return;

        var isMatrix = _head.Theme == HeadTheme.Matrix;
        // Non-Matrix heads damp the jelly: 85% of its squash and 90% of its lean.
        var squash = body.Squash + jelly.Squash * (isMatrix ? 1.0 : 0.85);
        var lean = jelly.Lean * (isMatrix ? 1.0 : 0.9);
        // Squash widens and flattens the body, and turning or tipping narrows it slightly.
        // Example: squash 0.1 with no turn gives ScaleX 1.1 × 1.0 = 1.1, and a 90° turn gives 1.1
        // × 0.92 ≈ 1.01.
        var endX = Math.Clamp((1 + squash) * (0.92 + 0.08 * Math.Cos(body.Turn * Math.PI / 180)), 0.78, 1.28);
        var endY = Math.Clamp((1 - squash) * (0.94 + 0.06 * Math.Cos(body.Tip * Math.PI / 180)), 0.78, 1.28);

        var bt = images.BodyTransform;
        bt.TranslateX = body.X * 1024;
        bt.TranslateY = body.Y * 1024;
        bt.ScaleX = endX;
        bt.ScaleY = endY;
        // Lean in radians is converted to degrees and scaled by 0.65. Example: lean 0.1 gives
        // about -3.7°, limited to ±18°.
        bt.SkewX = Math.Clamp(-lean * 180 / Math.PI * 0.65, -18, 18);
        bt.Rotation = body.Roll;

        if (images.EyesTransform is { } et)
        {
            // The eyes follow the body's turn and tip, so they shift toward the way the head
            // faces.
            et.TranslateX = eyes.X * 56 + body.Turn * 2.1;
            et.TranslateY = eyes.Y * 42 + body.Tip * 1.8;
            // Example: fully closed lids (1) with no widening give 1 − 0.86 = 0.14, the lower
            // bound.
            var yScale = Math.Clamp((1 - eyes.Lids * 0.86) * (1 + eyes.Wide * 0.16), 0.14, 1.22);
            et.ScaleX = Math.Clamp(0.9 + 0.1 * Math.Cos(body.Turn * Math.PI / 180), 0.82, 1.08);
            et.ScaleY = yScale;
            et.Rotation = eyes.Tilt * 8;
        }

        // Opacity is always applied, but the glint moves only when a frame position is given.
        if (images.GlintOverlay is { } glintLayer && images.GlintTransform is { } glintTransform)
        {
            glintLayer.Opacity = Math.Clamp(glintOpacity, 0, 1);
            if (glint is { } g)
            {
                glintTransform.TranslateX = g.StartX * 1024 - 280;
                glintTransform.TranslateY = g.StartY * 1024 - 280;
            }
        }
    }
}
