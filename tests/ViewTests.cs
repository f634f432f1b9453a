using pfslib;
using Xunit;

public class ViewTests
{
    static void Viewport(Flowsheet fs, out float xl, out float yt, out float xr, out float yb)
    {
        fs.Env.GetViewport(out xl, out yt, out xr, out yb, out float scale);
    }

    [Fact]
    public void ZoomKeepsFitCentreAndCursorPoint()
    {
        var fs = new Flowsheet();
        fs.Resize(800, 600);

        // Fit: the default extents (-3..3 both ways) lie inside the window, touching it on one axis.
        fs.ZoomView(3);
        Viewport(fs, out float xl, out float yt, out float xr, out float yb);
        Assert.True(xl <= -3 && xr >= 3 && yb <= -3 && yt >= 3);
        Assert.True(System.Math.Abs(yt - 3.3f) < 1e-3 || System.Math.Abs(xr - 3.3f) < 1e-3);

        // Zoom in: half the span, same centre.
        fs.ZoomView(1);
        Viewport(fs, out float xl1, out float yt1, out float xr1, out float yb1);
        Assert.Equal((xl + xr) / 2, (xl1 + xr1) / 2, 3);
        Assert.Equal((yt + yb) / 2, (yt1 + yb1) / 2, 3);
        Assert.Equal((xr - xl) / 2, xr1 - xl1, 3);

        // Zoom into a point: the world point under the cursor stays under it.
        fs.Env.DvcToWc(200, 150, out float wx, out float wy);
        fs.ZoomInto(1, 200, 150);
        fs.Env.DvcToWc(200, 150, out float wx2, out float wy2);
        Assert.Equal(wx, wx2, 3);
        Assert.Equal(wy, wy2, 3);
        Viewport(fs, out float xl2, out _, out float xr2, out _);
        Assert.True(xr2 - xl2 < xr1 - xl1);
    }
}
