// Stand-in for the game's lighting header (small plain HLSL): the G-buffer, the surface a lighting pass
// reads from it, fog and the shading of one light.
#ifndef LIGHTING_COMMON_HLSLI
#define LIGHTING_COMMON_HLSLI

#include <Common.hlsli>

// The per-sample pass reads the multisampled G-buffer one sample at a time.
#ifdef SAMPLE_FREQ_PASS
Texture2DMS<float4> GBuffer0 : register(t0);
Texture2DMS<float4> GBuffer1 : register(t1);
Texture2DMS<float> DepthBuffer : register(t2);
#define LOAD(texture, pixel, sampleIndex) texture.Load(pixel, sampleIndex)
#else
Texture2D<float4> GBuffer0 : register(t0);
Texture2D<float4> GBuffer1 : register(t1);
Texture2D<float> DepthBuffer : register(t2);
#define LOAD(texture, pixel, sampleIndex) texture[pixel]
#endif

struct SurfaceInput
{
    // Camera-relative world position.
    float3 position;
    float depth;
    float3 albedo;
    float gloss;
    float3 normal;
};

SurfaceInput LoadSurface(float2 pixel, uint sampleIndex)
{
    SurfaceInput surface;
    float4 gbuffer0 = LOAD(GBuffer0, uint2(pixel), sampleIndex);
    float4 gbuffer1 = LOAD(GBuffer1, uint2(pixel), sampleIndex);
    surface.depth = LOAD(DepthBuffer, uint2(pixel), sampleIndex);
    float2 ndc = pixel / ViewportSize * float2(2, -2) + float2(-1, 1);
    float4 position = mul(float4(ndc, surface.depth, 1), InvViewProjection);
    surface.position = position.xyz / position.w;
    surface.albedo = gbuffer0.rgb;
    surface.gloss = gbuffer0.a;
    surface.normal = normalize(gbuffer1.xyz * 2 - 1);
    return surface;
}

float3 Fog(float3 color, float depth)
{
    return lerp(color, FogColor, saturate(1 - exp(-depth * FogDensity)));
}

// Diffuse and a glossy highlight of a light from lightDirection (towards the light).
float3 CalculateLight(SurfaceInput surface, float3 lightDirection, float3 lightColor)
{
    float3 view = normalize(-surface.position);
    float3 halfway = normalize(lightDirection + view);
    float diffuse = saturate(dot(surface.normal, lightDirection));
    float specular = pow(saturate(dot(surface.normal, halfway)), 1 + surface.gloss * 255) * surface.gloss;
    return lightColor * (surface.albedo * diffuse + specular * diffuse);
}

#endif
