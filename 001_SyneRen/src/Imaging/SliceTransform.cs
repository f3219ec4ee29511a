/*
 * Represents a rigid transform, made of three translations and three rotation angles in degrees,
 * that maps voxel coordinates of one Volume into another. ConvertPoint takes a position through
 * world space: source voxel to world, a rotation about the world origin, the added translation,
 * then world to target voxel. ComputeDirection maps a direction the same way, without the
 * translation, and returns it normalized.
 */
using Dialogs;

namespace Imaging;

internal sealed class SliceTransform
{
    public double translateX, translateY, translateZ;
    public double rotateX, rotateY, rotateZ;

    public SliceTransform Clone() => new()
    {
        translateX = translateX, translateY = translateY, translateZ = translateZ,
        rotateX = rotateX, rotateY = rotateY, rotateZ = rotateZ
    };

    public void CopyFrom(SliceTransform value)
    {
        translateX = value.translateX; translateY = value.translateY; translateZ = value.translateZ;
        rotateX = value.rotateX; rotateY = value.rotateY; rotateZ = value.rotateZ;
    }

    public void Reset() => translateX = translateY = translateZ = rotateX = rotateY = rotateZ = 0;

    /// <summary>
    /// Uses exact comparison, so a tiny leftover angle such as 1e-12 does not count as identity.
    /// </summary>
    public bool IsIdentity => translateX == 0 && translateY == 0 && translateZ == 0
        && rotateX == 0 && rotateY == 0 && rotateZ == 0;

    /// <summary>
    /// Builds Rz·Ry·Rx from the degree angles, so a point turns about X first, then Y, then Z; for
    /// example, rotateZ = 90 sends (1,0,0) to (0,1,0).
    /// </summary>
    public void GetRotationMatrix(
        out double r00, out double r01, out double r02,
        out double r10, out double r11, out double r12,
        out double r20, out double r21, out double r22)
    {
        double ax = rotateX * Math.PI / 180.0;
        double ay = rotateY * Math.PI / 180.0;
        double az = rotateZ * Math.PI / 180.0;
        double cx = Math.Cos(ax), sx = Math.Sin(ax);
        double cy = Math.Cos(ay), sy = Math.Sin(ay);
        double cz = Math.Cos(az), sz = Math.Sin(az);

        r00 = cy * cz;
        r01 = sx * sy * cz - cx * sz;
        r02 = cx * sy * cz + sx * sz;
        r10 = cy * sz;
        r11 = sx * sy * sz + cx * cz;
        r12 = cx * sy * sz - sx * cz;
        r20 = -sy;
        r21 = sx * cy;
        r22 = cx * cy;
    }

    public void RotatePoint(double x, double y, double z, out double rx, out double ry, out double rz)
    {
        GetRotationMatrix(out double r00, out double r01, out double r02,
            out double r10, out double r11, out double r12,
            out double r20, out double r21, out double r22);
        rx = r00 * x + r01 * y + r02 * z;
        ry = r10 * x + r11 * y + r12 * z;
        rz = r20 * x + r21 * y + r22 * z;
    }

    public void ConvertPoint(Volume source, Volume target,
        double sx, double sy, double sz,
        out double wx, out double wy, out double wz)
    {
        source.VoxelToWorld(sx, sy, sz, out double px, out double py, out double pz);
        RotatePoint(px, py, pz, out double rx, out double ry, out double rz);
        double tx = rx + translateX, ty = ry + translateY, tz = rz + translateZ;
        target.WorldToVoxel(tx, ty, tz, out wx, out wy, out wz);
    }

    public void ComputeDirection(Volume source, Volume target,
        double dx, double dy, double dz,
        out double outX, out double outY, out double outZ)
    {
        source.VoxelToWorld(dx, dy, dz, out double px, out double py, out double pz);
        // Subtracting the world image of voxel (0,0,0) removes the source's origin offset, so only
        // the direction itself is rotated.
        source.VoxelToWorld(0, 0, 0, out double ox, out double oy, out double oz);
        (px, py, pz) = (px - ox, py - oy, pz - oz);
        RotatePoint(px, py, pz, out double rx, out double ry, out double rz);
        target.WorldToVoxel(rx, ry, rz, out double endX, out double endY, out double endZ);
        // The target's origin is subtracted the same way, which leaves a direction in target voxel
        // space.
        target.WorldToVoxel(0, 0, 0, out double startX, out double startY, out double startZ);
        double dx2 = endX - startX, dy2 = endY - startY, dz2 = endZ - startZ;
        double length = Math.Sqrt(dx2 * dx2 + dy2 * dy2 + dz2 * dz2);
        // A zero-length result would cause a division by zero; with the length forced to 1, the
        // near-zero vector is returned as it is.
        if (length < 1e-9) length = 1.0;
        outX = dx2 / length; outY = dy2 / length; outZ = dz2 / length;
    }
}
