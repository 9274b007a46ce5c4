/*
 * Static 2D geometry helpers built on OpenCvSharp point and rectangle types: the bounding
 * rectangle of a point set, the distance from a point to a line segment, and a union of rectangles
 * that ignores empty ones. The float and double variants follow the same steps. No method keeps
 * state or depends on another.
 */
using OpenCvSharp;

namespace mireRa;

public class GeoCalc
{
    /// <summary>
    /// With empty input the minimums stay at MaxValue and the maximums at MinValue, so the check
    /// below returns a default rectangle. For example, points (1,2) and (4,0) give x 1, y 0, width
    /// 3, height 2, and a single point gives width and height 0.
    /// </summary>
    public static Rect2d CalcOuterRect(IEnumerable<Point2d> pts)
    {
        double xmin = double.MaxValue;
        double xmax = double.MinValue;
        double ymin = double.MaxValue;
        double ymax = double.MinValue;
        foreach (var pt in pts)
        {
            xmin = Math.Min(xmin, pt.X);
            ymin = Math.Min(ymin, pt.Y);
            xmax = Math.Max(xmax, pt.X);
            ymax = Math.Max(ymax, pt.Y);
        }

        if (xmax < xmin || ymax < ymin) return new Rect2d();

        return new Rect2d(xmin, ymin, xmax - xmin, ymax - ymin);
    }
    /// <summary>
    /// Same steps as the double version, computed in float.
    /// </summary>
    public static Rect2f CalcOuterRect(IEnumerable<Point2f> pts)
    {
        float xmin = float.MaxValue;
        float xmax = float.MinValue;
        float ymin = float.MaxValue;
        float ymax = float.MinValue;
        foreach (var pt in pts)
        {
            xmin = Math.Min(xmin, pt.X);
            ymin = Math.Min(ymin, pt.Y);
            xmax = Math.Max(xmax, pt.X);
            ymax = Math.Max(ymax, pt.Y);
        }

        if (xmax < xmin || ymax < ymin) return new Rect2f();

        return new Rect2f(xmin, ymin, xmax - xmin, ymax - ymin);
    }



    /// <summary>
    /// Example: st (0,0), ed (4,0), pt (6,3) give t = 24/16 = 1.5, which is clamped to 1, so the
    /// nearest point is ed and the distance is sqrt(13), about 3.61.
    /// </summary>
    public static double DistancePointToLineSeg(Point2f pt, Point2f st,Point2f ed)
    {
        // セグメント方向ベクトルの大きさの２乗を求めます.
        Point2f vect = ed - st;
        double vectlensquare = vect.X * vect.X + vect.Y * vect.Y;
        if (vectlensquare == 0)
        {
            // 線分の両端の座標が同じ、つまり線分というより点に近い時は、点stと点aの距離を返します.
            return (pt - st).Norm();
        }

        // 線分上で点stからもっとも近い点の、点stからの方向ベクトルの長さの、方向ベクトルの長さに対する比を求めます.
        var tnearest = Point2f.DotProduct(pt - st, vect) / vectlensquare;

        // もっとも近い点が線分の範囲外の場合、tの範囲を0以上1以下にこめます.
        tnearest = Math.Max(0, Math.Min(1, tnearest));

        // st+vect*t が線分上でもっとも点aに近い点です.
        var nearestPt = st + vect * tnearest;

        // 求めた線分上でもっとも近い点と点aの距離を返します.
        return (pt - nearestPt).Norm();
    }

    /// <summary>
    /// Same steps as the float version, computed on double points.
    /// </summary>
    public static double DistancePointToLineSeg(Point2d pt, Point2d st, Point2d ed)
    {
        // セグメント方向ベクトルの大きさの２乗を求めます.
        Point2d vect = ed - st;
        double vectlensquare = vect.X * vect.X + vect.Y * vect.Y;
        if (vectlensquare == 0)
        {
            // 線分の両端の座標が同じ、つまり線分というより点に近い時は、点stと点aの距離を返します.
            return (pt - st).Norm();
        }

        // 線分上で点stからもっとも近い点の、点stからの方向ベクトルの長さの、方向ベクトルの長さに対する比を求めます.
        var tnearest = Point2d.DotProduct(pt - st, vect) / vectlensquare;

        // もっとも近い点が線分の範囲外の場合、tの範囲を0以上1以下にこめます.
        tnearest = Math.Max(0, Math.Min(1, tnearest));

        // st+vect*t が線分上でもっとも点aに近い点です.
        var nearestPt = st + vect * tnearest;

        // 求めた線分上でもっとも近い点と点aの距離を返します.
        return (pt - nearestPt).Norm();
    }

    /// <summary>
    /// A rectangle with zero or negative width or height counts as empty and is dropped. For
    /// example, (0,0,2,2) with (5,5,0,3) returns the first rectangle unchanged instead of
    /// stretching it toward (5,5).
    /// </summary>
    public static Rect2d UnionRect(Rect2d r1, Rect2d r2)
    {
        bool r1empty = (r1.Width <=0) || r1.Height <=0;
        bool r2empty = (r2.Width <=0) || r2.Height <=0;
        if(r1empty && r2empty)
        {
            return new Rect2d();
        }
        else if(r1empty)
        {
            return r2;
        }
        else if(r2empty)
        {
            return r1;
        }
        return Rect2d.Union(r1, r2);
    }

}
