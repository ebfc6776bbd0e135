/*
 * Holds a vertex's box as a corner Position plus a Size, and derives the centre, half sizes and
 * diagonal from them. Centre setters move Position and keep Size, while size setters keep
 * Position, so the centre shifts. Example: Position (10,20) with Size 40 by 30 gives Center
 * (30,35) and Diameter 50.
 */
namespace i2.NuGraph.Layout
{
using System;
using System.Windows;

/// <summary>
/// Position and size of a vertex.
/// </summary>
public class VertexGeometry
{
    private Point mPosition;
    private Size mSize;

    /* Constructors */
    public VertexGeometry()
    {
        mPosition = new Point(0, 0);
        mSize = new Size(0, 0);
    }
    //
    public VertexGeometry(double x, double y, double width, double height)
    {
        mPosition = new Point(x, y);
        mSize = new Size(width, height);
    }
    //
    public VertexGeometry(Point pos, Size size)
    {
        mPosition = pos;
        mSize = size;
    }
    /// <summary>
    /// Point and Size are value types, so the copy shares no state with its source.
    /// </summary>
    public VertexGeometry(VertexGeometry vertexLayout)
    {
        mPosition = vertexLayout.Position;
        mSize = vertexLayout.Size;
    }
    
    //
    // Properties
    //
    
    public Rect BoundingBox { get { return new Rect(mPosition, mSize); } }
    
    public Point Position { get { return mPosition; } set { mPosition = value; } }
    public double PositionX { get { return mPosition.X; }  set { mPosition.X = value; } }
    public double PositionY { get { return mPosition.Y; } set { mPosition.Y = value; } }
    //
    public Point Center {
        get { Point c = mPosition;
            c.X += mSize.Width/2;
            c.Y += mSize.Height/2;
            return c; }
        // The centre is derived, not stored: setting it to (30,35) with a 40 by 30 size puts
        // Position at (10,20).
        set { mPosition.X = value.X - mSize.Width/2;
            mPosition.Y = value.Y - mSize.Height/2; }
    }
    public double CenterX { get { return mPosition.X + mSize.Width/2; }
        set { mPosition.X = value - mSize.Width/2; } }
    public double CenterY { get { return mPosition.Y + mSize.Height/2; }
        set { mPosition.Y = value - mSize.Height/2; } }
    //
    public Size Size { get { return mSize; } set { mSize = value; } }
    public double Width { get { return mSize.Width; } set { mSize.Width = value; } }
    public double SemiWidth { get { return mSize.Width/2; } }
    public double Height { get { return mSize.Height; }
        set { mSize.Height = value; } }
    public double SemiHeight { get { return mSize.Height/2; } }
    //
    public double Diameter { get { return Math.Sqrt(Width*Width + Height*Height); } }
}
}
