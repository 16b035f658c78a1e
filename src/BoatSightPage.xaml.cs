using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyneVan;

/// <summary>
/// Sighting page: overlays a boat figure whose on-screen size follows a given
/// mast height and distance.
/// </summary>
public partial class BoatSightPage : ContentPage
{
    static readonly Color PingResultNeutralBg = Color.FromArgb("#F7F7F4");
    static readonly Color PingResultWinBg = Color.FromArgb("#DCF3DD");
    static readonly Color PingResultLoseBg = Color.FromArgb("#F7D9D9");

    enum HwZoomState
    {
        Unresolved,
        None,
        Available,
    }

    /// <summary>
    /// Draws the sighting overlay: a painted sky and sea (or, over the camera,
    /// a short horizon stub at each side) and a boat figure standing on the
    /// horizon, sized for the mast height at the given distance.
    /// </summary>
    sealed class SightDrawable : IDrawable
    {
        // The horizon's own bands.
        static readonly Color SkyDay = Color.FromArgb("#2E6A98");
        static readonly Color SkyNight = Color.FromArgb("#12395C");
        static readonly Color Sea = Color.FromArgb("#0B2A43");
        static readonly Color Horizon = Color.FromArgb("#7A8A99");
        // The boat palette, named for what each colour stands for at a glance.
        static readonly Color HullNavy = Color.FromArgb("#0A1E33");
        static readonly Color SailRed = Color.FromArgb("#E03A3A");
        static readonly Color Chrome = Color.FromArgb("#7A8A99");
        static readonly Color SailWhite = Color.FromArgb("#FFFFFF");
        static readonly Color ArOutline = Color.FromArgb("#F2F0EA");

        readonly double _mastM;
        readonly double? _distanceNm;
        readonly bool _overCamera;
        readonly double _fovDeg;
        readonly double _zoom;
        readonly bool _pingMode;
        readonly double _heelDeg;
        readonly bool _sternOn;
        readonly bool _night;

        /// <summary>The smallest height the boat figure is drawn at.</summary>
        const float MinDrawnHeight = 3f;

        /// <summary>The margin above the site that a projected top may not reach into.</summary>
        const float TopMargin = 6f;

        /// <summary>
        /// Below this height the small hull notch is not drawn.
        /// </summary>
        const float HullDetailMinPx = 40f;
        const float HorizonFraction = 0.62f;

        public SightDrawable(
            double mastM, double? distanceNm, bool overCamera, double fovDeg,
            double zoom = 1.0, bool pingMode = false, double heelDeg = 0.0,
            bool sternOn = false, bool night = false)
        {
            _mastM = mastM;
            _distanceNm = distanceNm;
            _overCamera = overCamera;
            _fovDeg = fovDeg;
            // A zoom of zero or less falls back to 1, so the camera projection is never scaled to
            // zero or flipped.
            _zoom = zoom > 0 ? zoom : 1.0;
            _pingMode = pingMode;
            _heelDeg = heelDeg;
            _sternOn = sternOn;
            _night = night;
        }

        public void Draw(ICanvas canvas, RectF rect)
        {
            // Ping mode draws no horizon, boat, or sighting line.
            if (_pingMode) return;

            // The horizon sits 62% of the way down. On a 1000-high view it lies 620 below the top.
            var horizonY = rect.Top + rect.Height * HorizonFraction;

            if (_overCamera)
            {
                DrawSightingLine(canvas, rect, (float)horizonY);
            }
            else
            {
                // The sky fills from the top down to the horizon and the sea from the horizon to
                // the bottom, so together they cover the whole rect.
                canvas.FillColor = _night ? SkyNight : SkyDay;
                canvas.FillRectangle(rect.Left, rect.Top, rect.Width, (float)horizonY - rect.Top);
                canvas.FillColor = Sea;
                canvas.FillRectangle(rect.Left, (float)horizonY, rect.Width, rect.Bottom - (float)horizonY);
                canvas.StrokeColor = Horizon;
                canvas.StrokeSize = 1f;
                canvas.DrawLine(rect.Left, (float)horizonY, rect.Right, (float)horizonY);
            }

            // Without a distance or a mast height no boat is drawn.
            if (_distanceNm is not { } distanceNm || distanceNm <= 0 || _mastM <= 0) return;

            var trueSize = TrueHeight(distanceNm, rect.Width, rect.Height);
            // A degenerate projection draws no boat, but the horizon has already been painted.
            if (float.IsNaN(trueSize) || float.IsInfinity(trueSize)) return;

            // TopMargin keeps the masthead 6 clear of the top edge even at the largest drawn size.
            var ceiling = (float)horizonY - rect.Top - TopMargin;
            if (ceiling < MinDrawnHeight) ceiling = MinDrawnHeight;
            // Math.Clamp throws when its minimum exceeds its maximum, so the ceiling is raised to
            // MinDrawnHeight first. On a very short view the figure then sits at exactly 3.
            var height = Math.Clamp(trueSize, MinDrawnHeight, ceiling);
            DrawBoat(canvas, rect.Left + rect.Width / 2f, (float)horizonY, height,
                outline: _overCamera, heelDeg: _heelDeg, sternOn: _sternOn, night: _night);
        }

        /// <summary>
        /// The true rendered height of the boat. Over the camera it goes
        /// through the visible vertical field of view and the zoom; off-camera
        /// it uses the plain on-screen height.
        /// </summary>
        private float TrueHeight(double nm, float width, float height)
        {
            // Off the camera, the field of view and the zoom play no part. Only the mast height
            // and distance set the size.
            if (!_overCamera) return (float)HorizonSight.OnScreenHeightDips(_mastM, nm);
            var fov = HorizonSight.VisibleVerticalFovDegrees(_fovDeg, width, height);
            // Zoom scales the projected height linearly, so a zoom of 2 doubles the figure before
            // clamping.
            return (float)(HorizonSight.SightHeightDips(_mastM, nm, height, fov) * _zoom);
        }

        /// <summary>
        /// Why the drawn figure differs from the true size, if it does: no
        /// distance, too far (clamped up to the floor) or too close (clamped
        /// down to the ceiling).
        /// </summary>
        internal SightNote NoteFor(float width, float height)
        {
            // In ping mode nothing is drawn, so there is nothing to explain.
            if (_pingMode) return SightNote.None;
            if (_distanceNm is not { } distanceNm || distanceNm <= 0 || _mastM <= 0)
                return SightNote.NoDistance;
            // An empty view gives no field of view to project through. No note is raised until the
            // page has a size.
            if (width <= 0 || height <= 0) return SightNote.None;

            var trueSize = TrueHeight(distanceNm, width, height);
            // A projection that is not a number is reported as a missing distance, because no
            // figure is drawn for it.
            if (float.IsNaN(trueSize) || float.IsInfinity(trueSize)) return SightNote.NoDistance;

            // This must stay in step with the ceiling in Draw, taken here with the top at zero.
            // For a height of 800 the ceiling is 800 × 0.62 − 6 = 490.
            var ceiling = height * HorizonFraction - TopMargin;
            if (ceiling < MinDrawnHeight) ceiling = MinDrawnHeight;

            // TooFar is tested first. When the ceiling has been raised to the floor, a size below
            // 3 reads as too far, not too close.
            if (trueSize < MinDrawnHeight) return SightNote.TooFar;
            if (trueSize > ceiling) return SightNote.TooClose;
            return SightNote.None;
        }

        static void DrawSightingLine(ICanvas canvas, RectF rect, float horizonY)
        {
            // The stubs are drawn at half alpha so the camera picture shows through them.
            canvas.StrokeColor = ArOutline.WithAlpha(0.5f);
            canvas.StrokeSize = 1f;
            // Each stub covers 18% of the width. On a 400-wide view that is 72 at each side,
            // leaving the centre open for the figure.
            var halfReticle = rect.Width * 0.18f;
            canvas.DrawLine(rect.Left, horizonY, rect.Left + halfReticle, horizonY);
            canvas.DrawLine(rect.Right - halfReticle, horizonY, rect.Right, horizonY);
        }

        static void DrawBoat(ICanvas canvas, float cx, float waterlineY, float h, bool outline,
            double heelDeg, bool sternOn = false, bool night = false)
        {
            var heel = HorizonSight.ClampHeelDegrees(heelDeg);
            // Under heel the whole figure tilts about the waterline; dividing
            // by the cosine of the heel keeps its apparent height.
            var cosHeel = Math.Cos(HorizonSight.HeelMagnitude(heel) * Math.PI / 180.0);
            // The 0.05 floor keeps the division away from a near-zero cosine. At 30° heel, cos is
            // 0.866, so h = 60 gives a drawn height of about 69.3.
            var drawn = cosHeel > 0.05 ? (float)(h / cosHeel) : h;

            // Translate and Rotate only hold until RestoreState, so later drawing on the canvas
            // keeps its own origin.
            canvas.SaveState();
            canvas.Translate(cx, waterlineY);
            // The rotation turns about the waterline point set by Translate, so the hull stays on
            // the horizon while the masthead swings.
            canvas.Rotate((float)heel);

            bool spinnaker = HorizonSight.ShowsSpinnaker(heel);
            // Zero heel counts as positive, so an upright boat takes the unmirrored side.
            float dir = heel < 0 ? -1f : 1f;
            DrawEndOnBoat(canvas, drawn, outline, dir, sternOn, spinnaker, night);

            canvas.RestoreState();
        }

        /// <summary>
        /// The end-on boat figure: navy hull shape and mast, a sail (mainsail
        /// or spinnaker), the deck strip, an optional notch and a small mark
        /// at the masthead.
        /// </summary>
        static void DrawEndOnBoat(ICanvas canvas, float h, bool outline, float dir,
            bool sternOn, bool spinnaker, bool night)
        {
            // PaintSail captures this local, so it has to be assigned before the first PaintSail
            // call below.
            bool drawOutline;
            var w = h * 0.42f;

            // X puts u = 0.3 on the centre line (the masthead), and dir mirrors the figure
            // sideways. For h = 100, w is 42, so u = 0.86 lands 23.52 to the side.
            float X(float u) => dir * (u - 0.3f) * w;
            // Y puts v = 0 at the masthead, h above the waterline, and v = 1 on the waterline,
            // because the origin was moved there.
            float Y(float v) => -h + h * v;

            void PaintSail(PathF path, Color ink)
            {
                canvas.FillColor = ink;
                canvas.FillPath(path);
                if (drawOutline)
                {
                    canvas.StrokeColor = ArOutline;
                    canvas.StrokeSize = 1f;
                    canvas.DrawPath(path);
                }
            }

            // At night the figure is drawn in one chrome tone, with the notch
            // in navy.
            var gunwaleInk = night ? Chrome : HullNavy;
            var sailInk = night ? Chrome : SailWhite;
            var spinnakerInk = night ? Chrome : SailRed;
            var mastNotchInk = night ? HullNavy : Chrome;

            var hull = new PathF();
            hull.MoveTo(X(0.3f), Y(0f));
            hull.QuadTo(X(0.76f), Y(0.42f), X(0.86f), Y(0.88f));
            hull.LineTo(X(0.3f), Y(0.88f));
            hull.Close();

            PathF mainsailPath = null;
            PathF spinnakerPath = null;
            if (spinnaker)
            {
                spinnakerPath = new PathF();
                spinnakerPath.MoveTo(X(0.29f), Y(0.02f));
                spinnakerPath.QuadTo(X(1f), Y(0.24f), X(1.12f), Y(0.58f));
                spinnakerPath.QuadTo(X(1.02f), Y(0.86f), X(0.5f), Y(0.83f));
                spinnakerPath.QuadTo(X(-0.08f), Y(0.45f), X(0.29f), Y(0.02f));
                spinnakerPath.Close();
            }
            else
            {
                mainsailPath = new PathF();
                // Seen from the stern, the mainsail reaches further out (u up to 1.12) and starts
                // lower on the mast than seen from the bow.
                var mainClewU = sternOn ? 1.12f : 0.66f;
                var mainMastV = sternOn ? 0.16f : 0.1f;
                var mainClewV = sternOn ? 0.58f : 0.52f;
                var mainOutboardU = sternOn ? 1.02f : 0.72f;
                mainsailPath.MoveTo(X(0.3f), Y(mainMastV));
                mainsailPath.QuadTo(X(mainClewU), Y(mainClewV),
                    X(mainOutboardU), Y(0.88f));
                mainsailPath.LineTo(X(0.3f), Y(0.88f));
                mainsailPath.Close();
            }

            // The mast, a thin strip from masthead to deck.
            var houseTop = new PathF();
            houseTop.MoveTo(X(0.28f), Y(0f));
            houseTop.LineTo(X(0.32000002f), Y(0f));
            houseTop.LineTo(X(0.32000002f), Y(0.88f));
            houseTop.LineTo(X(0.28f), Y(0.88f));
            houseTop.Close();

            // The deck strip below the sails, wider when seen from the stern.
            var coupling = new PathF();
            if (sternOn)
            {
                coupling.MoveTo(X(0.08f), Y(0.88f));
                coupling.LineTo(X(0.56f), Y(0.88f));
                coupling.LineTo(X(0.53f), Y(1f));
                coupling.LineTo(X(0.11f), Y(1f));
            }
            else
            {
                coupling.MoveTo(X(0.1f), Y(0.88f));
                coupling.LineTo(X(0.54f), Y(0.88f));
                coupling.LineTo(X(0.44f), Y(1f));
                coupling.LineTo(X(0.2f), Y(1f));
            }
            coupling.Close();

            var sail = spinnaker ? spinnakerPath : mainsailPath;
            var sailInk_ = spinnaker ? spinnakerInk : sailInk;

            // Over the camera the outline is drawn only once the figure is
            // large enough for it to read.
            drawOutline = outline && h >= 12f;

            // Stern-on the sail lies behind the hull; bow-on it is painted
            // over it.
            if (sternOn)
            {
                PaintSail(sail, sailInk_);
                canvas.FillColor = gunwaleInk;
                canvas.FillPath(houseTop);
                PaintSail(hull, gunwaleInk);
            }
            else
            {
                PaintSail(hull, gunwaleInk);
                canvas.FillColor = gunwaleInk;
                canvas.FillPath(houseTop);
                PaintSail(sail, sailInk_);
            }

            canvas.FillColor = sailInk;
            canvas.FillPath(coupling);

            // The notch in the deck strip, only on a large figure.
            if (h >= HullDetailMinPx)
            {
                var gunwaleStrake = new PathF();
                if (sternOn)
                {
                    gunwaleStrake.MoveTo(X(0.19f), Y(0.88f));
                    gunwaleStrake.LineTo(X(0.45f), Y(0.88f));
                    gunwaleStrake.LineTo(X(0.431f), Y(0.955f));
                    gunwaleStrake.LineTo(X(0.209f), Y(0.955f));
                }
                else
                {
                    gunwaleStrake.MoveTo(X(0.30699998f), Y(0.88f));
                    gunwaleStrake.LineTo(X(0.333f), Y(0.88f));
                    gunwaleStrake.LineTo(X(0.333f), Y(1f));
                    gunwaleStrake.LineTo(X(0.30699998f), Y(1f));
                }
                gunwaleStrake.Close();
                canvas.FillColor = mastNotchInk;
                canvas.FillPath(gunwaleStrake);
            }

            if (drawOutline)
            {
                canvas.StrokeColor = ArOutline;
                canvas.StrokeSize = 1f;
                canvas.DrawPath(coupling);
            }

            // A small dot at the masthead: white seen from the stern, red
            // seen from the bow.
            if (h >= 8f)
            {
                // The dot grows with the figure but stays between 1.5 and 4. At h = 50 the radius
                // is 2.5.
                var radius = Math.Clamp(h * 0.05f, 1.5f, 4f);
                canvas.FillColor = sternOn ? SailWhite : SailRed;
                canvas.FillCircle(X(0.3f), Y(0f), radius);
            }
        }

        internal enum SightNote
        {
            None,
            NoDistance,
            TooFar,
            TooClose,
        }
    }
}
