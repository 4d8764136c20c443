// Fog of war: multiplies the ground under it by _FogTex (1 = in sight, 0 = shroud), which spans the
// _MapSize × _MapSize map centred on the world origin, one texel per fog cell.
Shader "FluxWar/FogOverlay"
{
    Properties
    {
        _FogTex ("Fog", 2D) = "white" {}
        _MapSize ("Map size", Float) = 256
    }
    SubShader
    {
        Tags { "Queue" = "Transparent-1" "RenderType" = "Transparent" "IgnoreProjector" = "True" }
        Blend DstColor Zero
        ZWrite Off
        Offset -1, -1

        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"

            sampler2D _FogTex;
            float _MapSize;

            struct appdata { float4 vertex : POSITION; };
            struct v2f { float4 pos : SV_POSITION; float2 uv : TEXCOORD0; };

            v2f vert(appdata v)
            {
                v2f o;
                o.pos = UnityObjectToClipPos(v.vertex);
                float3 world = mul(unity_ObjectToWorld, v.vertex).xyz;
                o.uv = world.xz / _MapSize + 0.5;
                return o;
            }

            fixed4 frag(v2f i) : SV_Target
            {
                fixed shown = tex2D(_FogTex, i.uv).r;
                return fixed4(shown, shown, shown, 1);
            }
            ENDCG
        }
    }
}
