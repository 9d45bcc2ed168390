// Fixed function replacement shaders: vertex colour, lit (normal) and textured variants.

// Set by name by the fixed function helpers, and by semantic when a render pass picks a technique for a material.
matrix WorldView : WORLDVIEW;
matrix WorldViewProj : WORLDVIEWPROJECTION;
float4 Ambient : AMBIENTCOLOR = float4(0, 0, 0, 1);
float4 Diffuse : DIFFUSECOLOR = float4(0.5, 0.5, 0.5, 1);
float4 Specular : SPECULARCOLOR = float4(0.06, 0.06, 0.06, 1);
float Power : POWER = 16;
Texture2D Texture;
SamplerState TextureSampler
{
	Filter = MIN_MAG_LINEAR_MIP_POINT;
	AddressU = Wrap;
	AddressV = Wrap;
};

struct PS_IN
{
	float4 pos : SV_POSITION;
	float4 color : COLOR;
	float2 tex : TEXCOORD0;
};

// Headlight at the eye: diffuse and specular from the view space normal
float4 Light(float3 normal, float4 color)
{
	float3 n = normalize(mul(float4(normal, 0), WorldView).xyz);
	float d = abs(n.z);
	float s = pow(d, Power);
	float4 c = Ambient + color * d + Specular * s;
	c.a = color.a;
	return saturate(c);
}

PS_IN VS_Default(float3 pos : POSITION)
{
	PS_IN o = (PS_IN)0;
	o.pos = mul(float4(pos, 1), WorldViewProj);
	o.color = Ambient;
	return o;
}
PS_IN VS_Color(float3 pos : POSITION, float4 color : COLOR)
{
	PS_IN o = (PS_IN)0;
	o.pos = mul(float4(pos, 1), WorldViewProj);
	o.color = color * Ambient;
	return o;
}
PS_IN VS_Normal(float3 pos : POSITION, float3 normal : NORMAL)
{
	PS_IN o = (PS_IN)0;
	o.pos = mul(float4(pos, 1), WorldViewProj);
	o.color = Light(normal, Diffuse);
	return o;
}
PS_IN VS_NormalColor(float3 pos : POSITION, float3 normal : NORMAL, float4 color : COLOR)
{
	PS_IN o = (PS_IN)0;
	o.pos = mul(float4(pos, 1), WorldViewProj);
	o.color = Light(normal, color * Diffuse);
	return o;
}
PS_IN VS_Tex(float3 pos : POSITION, float2 tex : TEXCOORD)
{
	PS_IN o = VS_Default(pos);
	o.tex = tex;
	return o;
}
PS_IN VS_ColorTex(float3 pos : POSITION, float4 color : COLOR, float2 tex : TEXCOORD)
{
	PS_IN o = VS_Color(pos, color);
	o.tex = tex;
	return o;
}
PS_IN VS_NormalTex(float3 pos : POSITION, float3 normal : NORMAL, float2 tex : TEXCOORD)
{
	PS_IN o = VS_Normal(pos, normal);
	o.tex = tex;
	return o;
}
PS_IN VS_NormalColorTex(float3 pos : POSITION, float3 normal : NORMAL, float4 color : COLOR, float2 tex : TEXCOORD)
{
	PS_IN o = VS_NormalColor(pos, normal, color);
	o.tex = tex;
	return o;
}

float4 PS_Color(PS_IN i) : SV_TARGET
{
	return i.color;
}
float4 PS_Tex(PS_IN i) : SV_TARGET
{
	return i.color * Texture.Sample(TextureSampler, i.tex);
}

technique11 DefaultColor { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS_Default())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PS_Color())); } }
technique11 ColorBuffer { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS_Color())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PS_Color())); } }
technique11 NormalBuffer { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS_Normal())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PS_Color())); } }
technique11 NormalColorBuffer { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS_NormalColor())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PS_Color())); } }
technique11 TexBuffer { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS_Tex())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PS_Tex())); } }
technique11 ColorTexBuffer { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS_ColorTex())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PS_Tex())); } }
technique11 NormalTexBuffer { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS_NormalTex())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PS_Tex())); } }
technique11 NormalColorTexBuffer { pass P0 { SetVertexShader(CompileShader(vs_4_0, VS_NormalColorTex())); SetGeometryShader(NULL); SetPixelShader(CompileShader(ps_4_0, PS_Tex())); } }
