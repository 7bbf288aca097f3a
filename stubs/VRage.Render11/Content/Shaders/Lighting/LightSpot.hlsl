// Stand-in for the game's spot lamp pass (small plain HLSL): each spot lamp drawn as its cone, lit per pixel
// inside the cone, shadowed by its own shadow map when it casts shadows.
#include "LightingCommon.hlsli"

cbuffer SpotConstants : register(b1)
{
    // The unit cone's placement for this lamp, to clip space.
    float4x4 ConeViewProjection;
    float4x4 ShadowViewProjection;
    // Camera-relative.
    float3 LightPosition;
    float Range;
    float3 LightDirection;
    float ApertureCos;
    float3 LightColor;
    float Falloff;
};

Texture2D<float> SpotlightShadowmap : register(t14);
SamplerComparisonState ShadowSampler : register(s1);

void __vertex_shader(float3 position : POSITION, out float4 svPos : SV_Position)
{
    svPos = mul(float4(position, 1), ConeViewProjection);
}

void __pixel_shader(float4 svPos : SV_Position, out float3 output : SV_Target0)
{
    SurfaceInput surface = LoadSurface(svPos.xy, 0);
    float3 toLight = LightPosition - surface.position;
    float3 lightDirection = normalize(toLight);
    float cone = saturate((dot(-lightDirection, LightDirection) - ApertureCos) / (1 - ApertureCos));
    float light_factor = cone * pow(saturate(1 - length(toLight) / Range), Falloff);
#ifdef SHADOWS
    float4 shadow = mul(float4(surface.position, 1), ShadowViewProjection);
    light_factor *= SpotlightShadowmap.SampleCmpLevelZero(ShadowSampler, shadow.xy / shadow.w * float2(0.5, -0.5) + 0.5, shadow.z / shadow.w);
#endif
    output = light_factor * CalculateLight(surface, lightDirection, LightColor);
}
