// Stand-in for the game's shared shader header (small plain HLSL): the frame's constants and the
// full-screen vertex every post-process pass reads.
#ifndef COMMON_HLSLI
#define COMMON_HLSLI

cbuffer FrameConstants : register(b0)
{
    float4x4 ViewProjection;
    // Camera-relative: positions rebuilt from depth are relative to the camera.
    float4x4 InvViewProjection;
    float2 ViewportSize;
    float FogDensity;
    float Padding0;
    float3 FogColor;
    float Padding1;
    float3 SunDirection;
    float Padding2;
    float3 SunColor;
    float Padding3;
    float3 AmbientColor;
    float Padding4;
};

struct PostprocessVertex
{
    float4 position : SV_Position;
};

#endif
