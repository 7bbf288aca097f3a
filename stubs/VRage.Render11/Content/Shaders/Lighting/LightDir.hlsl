// Stand-in for the game's directional lighting pass (small plain HLSL): the sun, its shadows, the ambient
// light and fog over the full screen.
#include "LightingCommon.hlsli"

// The sun's shadow term in the main view, resolved by the shadow pass.
Texture2D<float> ShadowsMainView : register(t12);

void __pixel_shader(PostprocessVertex vertex, out float3 output : SV_Target0
#ifdef SAMPLE_FREQ_PASS
    , uint sampleIndex : SV_SampleIndex
#endif
    )
{
#ifndef SAMPLE_FREQ_PASS
    uint sampleIndex = 0;
#endif
    SurfaceInput input = LoadSurface(vertex.position.xy, sampleIndex);
    output = FogColor;
    // The far plane is sky: only fog there.
    if (input.depth < 1)
    {
        float shadow = 1;
#ifndef NO_SHADOWS
        shadow = ShadowsMainView[uint2(vertex.position.xy)];
#endif
        float3 shaded = shadow * CalculateLight(input, -SunDirection, SunColor) + input.albedo * AmbientColor;
        output = Fog(shaded, input.depth);
    }
}
