/*
 * Tests cover value types and conversions shared with Rendario libraries. These are: a job
 * descriptor's change notification and data-contract round trip, nested property-change paths, an
 * import prompt's finished event, position conversions among base, SAL and plugin types, angle,
 * limit, unit and shape rules, stage grid positioning, plane and matrix maths, and the scale bar.
 * The using aliases separate same-named types, such as the base Length and Rendario's RLength.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using Maps.Common.EventAggregatorTypes;
using Maps.Common.Extensions;
using Maps.Common.TilingMath;
using Maps.Common.Utils;
using Maps.Common.Various;
using Rendario.Applications.Common;
using Rendario.Applications.Common.TilingMath;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces.Extensions;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.PerseusBase;
using Rendario.Types;
using Xunit;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Media = System.Windows.Media;
using Plane = Rendario.Applications.Common.TilingMath.Plane;
using RLength = Rendario.Types.Length;
using TypeExtensions = Rendario.Applications.Perseus.Base.Types.Conversions.TypeExtensions;

namespace Maps.Common.Tests
{
    public class QuantitiesTests
    {
        [Fact]
        public void AJobDescriptorSurvivesADataContractRoundTripAndNotifiesChanges()
        {
            var job = new JobDescriptor { DisplayName = "Scan", Progress = 0.5, JobState = JobState.Running };
            var changed = new List<string>();
            job.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            job.Progress = 0.75;
            // Setting the same Progress twice raises one notification, so the event fires only
            // when the value changes.
            job.Progress = 0.75;

            var stream = new MemoryStream();
            // The round trip keeps the Guid, display name, progress and state.
            Utils.DataContractSerializer.Serialize(stream, job);
            stream.Position = 0;
            var back = Utils.DataContractSerializer.Deserialize<JobDescriptor>(stream);

            Assert.Equal(new[] { "Progress" }, changed);
            Assert.Equal(job.Guid, back.Guid);
            Assert.Equal("Scan", back.DisplayName);
            Assert.Equal(0.75, back.Progress);
            Assert.Equal(JobState.Running, back.JobState);
        }

        private class Stage : NotifyPropertyChanged
        {
            public Stage Holder { get; set; }

            /// <summary>
            /// Raise reports "Holder". RaiseNested prefixes the inner name with the property path,
            /// giving "Holder.X". Forward re-raises an event whose path starts with Holder and
            /// returns false for any other path, adding nothing.
            /// </summary>
            public void Raise() => OnPropertyChanged(() => Holder);

            public void RaiseNested(PropertyChangedEventArgs inner) => OnNestedPropertyChanged(() => Holder, inner);

            public bool Forward(PropertyChangedEventArgs args) => ForwardNestedPropertyChanged(args, () => Holder, () => Holder);
        }

        [Fact]
        public void NestedChangesCarryTheirPathAndImportPromptsReportTheirLayers()
        {
            var stage = new Stage();
            var names = new List<string>();
            stage.PropertyChanged += (s, e) => names.Add(e.PropertyName);
            stage.Raise();
            stage.RaiseNested(new PropertyChangedEventArgs("X"));
            Assert.True(stage.Forward(new PropertyChangedEventArgs("Holder.Y")));
            Assert.False(stage.Forward(new PropertyChangedEventArgs("Other.Y")));
            Assert.Equal(new[] { "Holder", "Holder.X", "Holder.Y" }, names);

            var prompt = new AlrinorDataImportPrompt();
            IList<Guid> imported = null;
            prompt.Finished += (s, e) => imported = e.ImportedLayers;
            var layers = new[] { Guid.NewGuid() };
            // OnFinished hands the same list instance to Finished handlers, and the prompt's
            // priority importer is Alrinor.
            prompt.OnFinished(layers);
            Assert.Equal(ImporterType.Alrinor, prompt.PriorityImporter);
            Assert.Same(layers, imported);
        }

        [Fact]
        public void APositionGoesThroughTheConversionFamiliesAndBack()
        {
            // X and Y are set, Z and the two tilt values are null, and the rotation is 30 degrees.
            var position = new Position(Length.FromMicrometers(12), Length.FromMeters(-0.5), null, Angle.FromDegrees(30), null, null);

            var sal = position.ToSal();
            var plugin = sal.ToPluginType();
            var back = plugin.ToBaseType();
            var viaTypeExtensions = TypeExtensions.ToBase(TypeExtensions.ToSalPosition(position));

            // Both routes, base to SAL to plugin to base and the TypeExtensions pair, must keep
            // the set values and the nulls.
            foreach (var p in new[] { back, viaTypeExtensions })
            {
                Assert.Equal(12e-6, p.X.Value.Meters, 12);
                Assert.Equal(-0.5, p.Y.Value.Meters, 12);
                Assert.Null(p.Z);
                Assert.Equal(30, p.R.Value.Degrees, 9);
                Assert.Null(p.AT);
                Assert.Null(p.BT);
            }
            // The SAL form records the missing Z as HasZ false. A SAL position without a rotation
            // returns the Angle.Empty instance itself.
            Assert.False(sal.HasZ);
            Assert.Equal(30, sal.GetRotation().GetValue(AngleUnit.Degrees), 9);
            Assert.Same(Rendario.Types.Angle.Empty, new Rendario.Applications.SAL.Position().GetRotation());
            Assert.Equal(12, Length.FromMicrometers(12).ToRendarioType().GetValue(LinearUnit.Micrometers), 9);
        }

        [Fact]
        public void ConversionRulesKeepUnitsAndRanges()
        {
            // 270 degrees unwinds to -90 in the -180..180 range, and -370 unwinds to 350 in the
            // 0..360 range.
            Assert.Equal(-90, new Rendario.Types.Angle(270, AngleUnit.Degrees).Unwind180ToNeg180().GetValue(AngleUnit.Degrees), 9);
            Assert.Equal(350, new Rendario.Types.Angle(-370, AngleUnit.Degrees).Unwind0To360().GetValue(AngleUnit.Degrees), 9);
            Assert.Equal(0.25, 0.25.ToRendarioType().ToDouble(), 12);

            var limits = new Limits<double> { Min = 1.0, Max = 2.0 };
            // Max is inclusive. Null limits contain no value, and null limits are unequal to set
            // ones.
            Assert.True(limits.ValueIsInLimits(2.0));
            Assert.False(limits.ValueIsInLimits(2.5));
            Assert.False(((Limits<double>?)null).ValueIsInLimits(1.0));
            Assert.True(((Limits<double>?)limits).IsEqual(limits));
            Assert.False(((Limits<double>?)limits).IsEqual(null));

            // The micro sign parses as micrometres, so 3 of them is 3e-6 m. An unknown unit name
            // returns false.
            Assert.True(Length.TryParseUnit("µm", out var unit));
            Assert.Equal(3e-6, new Length(3, unit).Meters, 15);
            Assert.False(Length.TryParseUnit("furlong", out _));

            // A 4x2 field with its top-left at (0, 0) has its centre at (2, -1), so Y below the
            // top is negative. The top-left Y reads back as 0.
            var fov = FovRectangleFactory.FromTopLeft(new PointLength(new RLength(0), new RLength(0)), new SizeLength(new RLength(4), new RLength(2)));
            Assert.Equal(2, fov.X.Meters, 12);
            Assert.Equal(-1, fov.Y.Meters, 12);
            Assert.Equal(0, fov.GetTopLeftAsPointLength().Y.RawValue, 12);

            // From (0, 0) to (3, 4) micrometres is a 3-4-5 triangle. The width is the 5-micrometre
            // length, the angle is atan2(4, 3) = 53.13 degrees, and the position is the midpoint,
            // with X at 1.5 micrometres.
            var line = Shape.FromLine(new Position(Length.FromMicrometers(0), Length.FromMicrometers(0), null),
                new Position(Length.FromMicrometers(3), Length.FromMicrometers(4), null), Length.FromMicrometers(1));
            Assert.Equal(5e-6, line.Width.Meters, 12);
            Assert.Equal(53.13, line.Angle.Degrees, 2);
            Assert.Equal(1.5e-6, line.Position.X.Value.Meters, 12);
            Assert.Null(line.Position.Z);
        }

        [Fact]
        public void StagePositioningPlacesTheTilesOfARotatedGrid()
        {
            var center = new PointLength(new RLength(0), new RLength(0));
            var width = new RLength(100);
            var overlap = new Percentage { RawValue = 10 };
            // This is a 2x2 grid of 100-unit tiles overlapping by 10 percent, centred at the
            // origin and rotated 90 degrees.
            var grid = new StagePositioning(center, 2, 2, width, width, overlap, overlap, false, default, default,
                new Rendario.Types.Angle(90, AngleUnit.Degrees));

            // Two tiles with 10 percent overlap span 100 + 90 = 190. Covering 280 takes 3 tiles,
            // since 100 + 2 * 90 = 280.
            Assert.Equal(190, StagePositioning.GetTotalSize(2, width, overlap).RawValue, 9);
            Assert.Equal(3u, StagePositioning.GetTileCount(width, new RLength(280), overlap));
            // The 190-wide grid starts at x -95, so tile 1 starts one 90 step later at -5. Its top
            // edge sits at 95 - 90 = 5.
            var unrotated = grid.GetTopLeftPositionOfTile_IgnoreScanRotation(1, 1);
            Assert.Equal(-5, unrotated.X.RawValue, 9);
            Assert.Equal(5, unrotated.Y.RawValue, 9);
            // Rotating (-5, 5) by 90 degrees about the origin gives (-5, -5).
            var rotated = grid.GetTopLeftPositionOfTile(1, 1);
            Assert.Equal(-5, rotated.X.RawValue, 9);
            Assert.Equal(-5, rotated.Y.RawValue, 9);
            // Unrotated, the tile centre is half a tile in from its top-left, at (45, -45).
            // Rotated by 90 degrees, it becomes (45, 45).
            var center11 = grid.GetCenterPositionOfTile(1, 1);
            Assert.Equal(45, center11.X.RawValue, 9);
            Assert.Equal(45, center11.Y.RawValue, 9);
            // A zero tile width is rejected.
            Assert.Throws<ArgumentException>(() => new StagePositioning(center, 1, 1, new RLength(0), width, null, null, false, default, default));
        }

        [Fact]
        public void TilingMathFindsTheHeightOfATiltedPlaneAndMatrixAngles()
        {
            PointLength At(double x, double y) => new PointLength(new RLength(x), new RLength(y));
            // The three heights give z = 1 + 2x - y, so (2, 3) has z = 1 + 4 - 3 = 2.
            var plane = new Plane(At(0, 0), new RLength(1), At(1, 0), new RLength(3), At(0, 1), new RLength(0));

            Assert.Equal(1 + 2 * 2 - 1 * 3, plane.GetZ(At(2, 3)).RawValue, 9);
            // Three collinear points do not define a plane and are rejected.
            Assert.Throws<ArgumentException>(() => new Plane(At(0, 0), new RLength(0), At(1, 1), new RLength(1), At(2, 2), new RLength(2)));

            var matrix = Media.Matrix.Identity;
            // After a rotation followed by a uniform scale, angle and scale are each read back on
            // their own.
            matrix.Rotate(30);
            matrix.Scale(2, 2);
            Assert.Equal(30, MatrixUtilities.GetAngle(matrix).GetValue(AngleUnit.Degrees), 9);
            Assert.Equal(2, MatrixUtilities.GetScale(matrix), 9);
            matrix = new Media.Matrix(2, 0.5, -0.5, 2, 10, 3);
            // A round trip through the System.Drawing matrix keeps all six elements.
            Assert.Equal(matrix, matrix.ToDrawing2dMatrix().ToMediaMatrix());
            var tiny = new Media.Matrix(1e-150, 0, 0, 1e-150, 0, 0);
            // This matrix has a determinant of 1e-300, yet Invert64 returns 1e150 on the diagonal.
            // The singular all-ones matrix throws.
            Assert.Equal(1, tiny.Invert64().M11 / 1e150, 9);
            Assert.Throws<InvalidOperationException>(() => new Media.Matrix(1, 1, 1, 1, 0, 0).Invert64());
            Assert.Equal(new PointF(1.5f, 2f), new System.Windows.Point(1.5, 2).ToPointF());
        }

        [Fact]
        public void TheScalebarGetsARoundLengthAndIsDrawn()
        {
            // 400 pixels at 1e-6 m each span 400 µm across, and the helper settles on a bar of 80
            // µm.
            var properties = ScalebarHelper.CalculateScalebarProperties(new Size(400, 300), 1e-6, false);
            Assert.Equal("80 µm", properties.ScaleText);

            using (var image = new Bitmap(400, 300))
            {
                // A new Bitmap starts fully transparent, so any pixel with nonzero alpha in the
                // top-left 200x100 area shows the bar was drawn.
                ScalebarHelper.DrawScalebar(image, properties, new Point(10, 10));
                bool drawn = false;
                for (int x = 0; x < 200 && !drawn; x++)
                    for (int y = 0; y < 100 && !drawn; y++)
                        drawn = image.GetPixel(x, y).A != 0;
                Assert.True(drawn);
            }
        }
    }
}
