// Stand-in for the game's point lamp pass (small plain HLSL): the lamps of each screen tile, listed by the
// light culling pass, added up per pixel.
#include "LightingCommon.hlsli"

struct PointLight
{
	// Camera-relative.
	float3 position;
	float range;
	float3 color;
	float falloff;
};

cbuffer TileConstants : register(b1)
{
	uint TileSize;
	uint TilesX;
	uint MaxLightsPerTile;
	uint Padding;
};

StructuredBuffer<PointLight> PointLights : register(t13);
// Per tile: the lamp count, then that many indices into PointLights.
StructuredBuffer<uint> TileIndices : register(t14);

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
	uint2 tile = uint2(vertex.position.xy) / TileSize;
	uint first = (tile.y * TilesX + tile.x) * MaxLightsPerTile;
	uint count = TileIndices[first];
	float3 acc = 0;
	for (uint i = 0; i < count; i++)
	{
		PointLight light = PointLights[TileIndices[first + 1 + i]];
		float3 toLight = light.position - input.position;
		float attenuation = pow(saturate(1 - length(toLight) / light.range), light.falloff);
		acc += attenuation * CalculateLight(input, normalize(toLight), light.color);
	}
	output = acc;
}
