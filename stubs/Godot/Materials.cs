// A plain stand-in for the Godot engine: materials and shaders as plain resources (nothing is compiled).
namespace Godot
{
    public class Material : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }
    }

    public class CanvasItemMaterial : Material
    {
        public new class MethodName : Material.MethodName
        {
        }

        public new class SignalName : Material.SignalName
        {
        }

        public CanvasItemMaterial()
        {
        }

        public bool ParticlesAnimation { get; set; }
        public int ParticlesAnimHFrames { get; set; } = 1;
        public int ParticlesAnimVFrames { get; set; } = 1;
        public bool ParticlesAnimLoop { get; set; }
    }

    /// <summary>
    /// This stub keeps no shader parameters, unlike Godot's ShaderMaterial, which holds uniform
    /// values set through SetShaderParameter.
    /// </summary>
    public class ShaderMaterial : Material
    {
        public new class MethodName : Material.MethodName
        {
        }

        public new class SignalName : Material.SignalName
        {
        }

        public ShaderMaterial()
        {
        }

        public Shader Shader { get; set; }
    }

    public class Shader : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }
    }
}
