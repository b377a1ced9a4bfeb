/*
 * Stand-in for the game's rendering types: vectors and a 4x4 matrix (Vintagestory.API.MathTools),
 * colour packing, the GUI scale (Vintagestory.API.Config.RuntimeEnv), the render API and shader
 * interfaces, highlight modes (Vintagestory.API.Client) and the entity shape renderer
 * (Vintagestory.GameContent). Nothing is drawn; the maths is real.
 */
namespace Vintagestory.API.MathTools
{
    /// <summary>A point or direction in single precision.</summary>
    public partial class Vec3f
    {
        public float X, Y, Z;

        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }

        /// <summary>Scales to length 1 (a zero vector stays zero); returns itself.</summary>
        public Vec3f Normalize()
        {
            float len = MathF.Sqrt(X * X + Y * Y + Z * Z);
            if (len > 0) { X /= len; Y /= len; Z /= len; }
            return this;
        }
    }

    public partial class Vec4f
    {
        public float X, Y, Z, W;

        public Vec4f() { }
        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }

        /// <summary>Scales X, Y and Z to length 1, W untouched; returns itself.</summary>
        public Vec4f NormalizeXYZ()
        {
            float len = MathF.Sqrt(X * X + Y * Y + Z * Z);
            if (len > 0) { X /= len; Y /= len; Z /= len; }
            return this;
        }
    }

    /// <summary>Whole-number coordinates.</summary>
    public partial class Vec3i
    {
        public int X, Y, Z;

        public Vec3i() { }
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    /// <summary>A 4x4 matrix, column-major as OpenGL keeps it.</summary>
    public partial class Matrixf
    {
        public float[] Values = Identity16();

        static float[] Identity16() => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public Matrixf Identity() { Values = Identity16(); return this; }

        /// <summary>Multiplies this by a rotation about the X axis.</summary>
        public Matrixf RotateXDeg(float deg)
        {
            float r = deg * GameMath.DEG2RAD, c = MathF.Cos(r), s = MathF.Sin(r);
            var rot = Identity16();
            rot[5] = c; rot[6] = s; rot[9] = -s; rot[10] = c;
            var m = new float[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    for (int k = 0; k < 4; k++)
                        m[col * 4 + row] += Values[k * 4 + row] * rot[col * 4 + k];
            Values = m;
            return this;
        }

        public Vec4f TransformVector(Vec4f v)
        {
            float[] o = new float[4], i = { v.X, v.Y, v.Z, v.W };
            for (int row = 0; row < 4; row++)
                for (int k = 0; k < 4; k++)
                    o[row] += Values[k * 4 + row] * i[k];
            return new Vec4f(o[0], o[1], o[2], o[3]);
        }
    }

    public static class ColorUtil
    {
        /// <summary>Packs the channels (0..255) into one int: red lowest, alpha highest.</summary>
        public static int ColorFromRgba(int r, int g, int b, int a) => r | g << 8 | b << 16 | a << 24;
    }
}

namespace Vintagestory.API.Config
{
    public static class RuntimeEnv
    {
        /// <summary>How much the GUI is scaled up on screen.</summary>
        public static float GUIScale = 1f;
    }
}

namespace Vintagestory.API.Client
{
    using Vintagestory.API.Common.Entities;
    using Vintagestory.API.MathTools;

    public enum EnumHighlightBlocksMode { Absolute }

    public enum EnumHighlightShape { Arbitrary }

    public partial interface IShaderProgram
    {
        void Use();
        void Uniform(string uniformName, Vec3f value);
    }

    /// <summary>The GL side of the client. Here no shader is ever active, so nothing is drawn.</summary>
    public partial interface IRenderAPI
    {
        IShaderProgram CurrentActiveShader { get; }
        int FrameHeight { get; }
        void GlScissorFlag(bool enable);
        void GlScissor(int x, int y, int width, int height);
        void GlPushMatrix();
        void GlPopMatrix();
        void GlTranslate(float x, float y, float z);
        void GlRotate(float angle, float x, float y, float z);
        void RenderEntityToGui(float dt, Entity entity, double posX, double posY, double posZ, float yawDelta, float size, int color);
    }
}

namespace Vintagestory.GameContent
{
    using Vintagestory.API.Client;
    using Vintagestory.API.Common.Entities;

    /// <summary>Draws an entity from its shape; here it only keeps what it would draw.</summary>
    public partial class EntityShapeRenderer
    {
        protected Entity entity;
        protected ICoreClientAPI capi;
        /// <summary>Whether the items in the entity's hands are drawn too.</summary>
        public bool DoRenderHeldItem;

        public EntityShapeRenderer(Entity entity, ICoreClientAPI api) { this.entity = entity; capi = api; }
    }
}
