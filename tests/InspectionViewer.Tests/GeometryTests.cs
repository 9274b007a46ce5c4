/*
 * Checks the MatD23, MatD33 and MatD44 transforms, GeoCalc's bounding, distance and union helpers,
 * and the OpenCvSharp extension methods against values worked out by hand. Floating results are
 * compared to a fixed number of digits or with Equal's tolerance.
 */
using OpenCvSharp;
using Xunit;

namespace mireRa.Tests;

public class GeometryTests
{
    [Fact]
    public void MatD23_ProductsInverseEqualityAndPointTransforms()
    {
        // The right-hand factor applies first: rotate (1, 0) to (0, 1), then translate.
        var m = MatD23.TranslateMat(10, 20) * MatD23.RotateMat(Math.PI / 2);
        // (0, 1) plus (10, 20) gives the (10, 21) checked below.
        var p = m * new Point2d(1, 0);
        Assert.Equal(10, p.X, 9);
        Assert.Equal(21, p.Y, 9);

        // The inverse undoes both steps and returns (10, 21) to (1, 0).
        var back = m.Invert() * p;
        Assert.Equal(1, back.X, 9);
        Assert.Equal(0, back.Y, 9);

        // A 1e-12 change fails exact Equal but passes with tolerance 1e-9.
        var noisy = new MatD23(m.elem[0] + 1e-12, m.elem[1], m.elem[2], m.elem[3], m.elem[4], m.elem[5]);
        Assert.False(m.Equal(noisy));
        Assert.True(m.Equal(noisy, 1e-9));
        Assert.False(m.Equal(MatD23.Eye(), 1e-9));

        var points = new[] { new Point2f(1, 0), new Point2f(0, 0) };
        // Transforms the array in place; the origin lands on the translation (10, 20).
        m.TransformPoints(ref points);
        Assert.Equal(new Point2f(10, 20), points[1]);

        // A 2x3 times a 3x3 keeps the 3x3's bottom row.
        var product = MatD23.ScaleMat(2, 3) * MatD33.TranslateMat(1, 1);
        // Translate (1, 1) then scale (2, 3): the last column becomes (1 * 2, 1 * 3) = (2, 3).
        Assert.True(product.Equal(new MatD33(2, 0, 2, 0, 3, 3, 0, 0, 1)));
        // A 2x3 matrix has columns 0 to 2, so column 3 throws.
        Assert.Throws<IndexOutOfRangeException>(() => m[0, 3]);
    }

    [Fact]
    public void MatD33AndMatD44_ProductsInverseAndPointTransforms()
    {
        var m = MatD33.TranslateMat(4, 5) * MatD33.ScaleMat(2, 2);
        // Scale first then translate: (1, 1) becomes (2, 2) and then (6, 7).
        Assert.Equal(new Point2d(6, 7), m * new Point2d(1, 1));
        Assert.True((m * m.Invert()).Equal(MatD33.Eye(), 1e-9));
        // A zero rotation as a 2x3 acts as identity when multiplied onto a 3x3.
        Assert.True((m * MatD23.RotateMat(0)).Equal(m));
        // Points are divided by the homogeneous w.
        Assert.Equal(new Point2d(2, 3), new MatD33(1, 0, 0, 0, 1, 0, 0, 0, 2) * new Point2d(4, 6));
        // Here w = x + 1 = 2, so (1, 2) divided by 2 gives (0.5, 1).
        Assert.Equal(new Point2d(0.5, 1), new MatD33(1, 0, 0, 0, 1, 0, 1, 0, 1) * new Point2d(1, 2));

        var r = MatD44.TranslateMat(1, 2, 3) * MatD44.RotateZMat(0.4) * MatD44.ScaleMat(2, 3, 4);
        Assert.True((r * r.Invert()).Equal(MatD44.Eye(), 1e-9));
        // Only the leftmost factor translates, so column 3 holds its (1, 2, 3) unchanged.
        Assert.Equal((1.0, 2.0, 3.0), (r[0, 3], r[1, 3], r[2, 3]));
        Assert.True((MatD44.RotateXMat(0.3) * MatD44.RotateXMat(-0.3)).Equal(MatD44.Eye(), 1e-12));
        Assert.True((MatD44.RotateYMat(0.3) * MatD44.RotateYMat(-0.3)).Equal(MatD44.Eye(), 1e-12));
        // Turning the X rotation by a quarter about Z gives the Y rotation: all three are right-handed.
        var xTurnedOntoY = MatD44.RotateZMat(Math.PI / 2) * MatD44.RotateXMat(0.3) * MatD44.RotateZMat(-Math.PI / 2);
        Assert.True(xTurnedOntoY.Equal(MatD44.RotateYMat(0.3), 1e-12));
    }

    [Fact]
    public void GeoCalc_OuterRectDistanceAndUnion()
    {
        // Spans x 1..4 and y 0..2, whatever the points' order.
        Assert.Equal(new Rect2d(1, 0, 3, 2), GeoCalc.CalcOuterRect(new[] { new Point2d(1, 2), new Point2d(4, 0) }));
        Assert.Equal(new Rect2f(1, 0, 3, 2), GeoCalc.CalcOuterRect(new[] { new Point2f(1, 2), new Point2f(4, 0) }));
        Assert.Equal(new Rect2d(), GeoCalc.CalcOuterRect(new Point2d[0]));
        Assert.Equal(new Rect2f(), GeoCalc.CalcOuterRect(new Point2f[0]));

        Assert.Equal(1, GeoCalc.DistancePointToLineSeg(new Point2d(1, 1), new Point2d(0, 0), new Point2d(2, 0)), 9);
        // Past the segment's end the distance is to the end point (2, 0).
        Assert.Equal(2, GeoCalc.DistancePointToLineSeg(new Point2d(4, 0), new Point2d(0, 0), new Point2d(2, 0)), 9);
        // A zero-length segment measures to its point: the 3-4-5 triangle gives 5.
        Assert.Equal(5, GeoCalc.DistancePointToLineSeg(new Point2d(3, 4), new Point2d(0, 0), new Point2d(0, 0)), 9);
        Assert.Equal(1, GeoCalc.DistancePointToLineSeg(new Point2f(-1, 0), new Point2f(0, 0), new Point2f(2, 0)), 6);

        var a = new Rect2d(0, 0, 2, 2);
        var b = new Rect2d(1, 1, 3, 3);
        Assert.Equal(new Rect2d(0, 0, 4, 4), GeoCalc.UnionRect(a, b));
        // A zero or negative side makes a rect empty, and union returns the other rect; two
        // empties give a default rect.
        Assert.Equal(b, GeoCalc.UnionRect(new Rect2d(5, 5, 0, 1), b));
        Assert.Equal(a, GeoCalc.UnionRect(a, new Rect2d(5, 5, 1, -1)));
        Assert.Equal(new Rect2d(), GeoCalc.UnionRect(new Rect2d(), new Rect2d(1, 1, 0, 0)));
    }

    [Fact]
    public void OpenCVSharpExtensions_ConversionsAndRectanglePoints()
    {
        var rc = new Rect2d(1, 2, 5, 4);
        Assert.Equal(new Point2d(3.5, 4), rc.GetCenter());
        // Corners run from (x, y) to (x + w, y), (x + w, y + h) and (x, y + h).
        Assert.Equal(new[] { new Point2d(1, 2), new Point2d(6, 2), new Point2d(6, 6), new Point2d(1, 6) }, rc.CornerPoints());
        Assert.Equal(rc.CornerPoints().Select(p => p.ToPoint2f()), rc.CornerPointsF());
        Assert.Equal(new System.Drawing.PointF(6, 6), rc.CornerPointsF().ToDrawingPointF()[2]);

        Assert.Equal(5f, new Point2f(3, 4).Norm());
        Assert.Equal(5.0, new Point2d(3, 4).Norm());
        Assert.Equal(new Point2d(4, 6), new Point2d(3, 4).Offset(1, 2));
        Assert.Equal(new Point2f(4, 6), new Point2f(3, 4).Offset(1, 2));
        Assert.Equal(new Size2d(3, 4), new Point2d(3, 4).ToSize2d());
        Assert.Equal(new Point2d(0.5, 4), new Point2f(0.5f, 4).ToPoint2d());
    }
}
