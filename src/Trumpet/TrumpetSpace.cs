/*
 * Works out how long a scaled trumpet is and where one fits in front of a point. Lengths scale
 * TrumpetFactory.ModelLength by a bell part plus a shaft part that the BlowShaftStretch setting
 * lengthens. Free probes the scene for the first obstacle. Fit uses that result to choose a
 * distance, then a shorter shaft, then a smaller scale, and returns a Placement whose Score ranks
 * candidates.
 */
using UnityEngine;

namespace TootForTat.Trumpet
{
    /// <summary>Espai per a la trompeta davant d'un punt: llargades del cos
    /// i col·locació que evita els obstacles.</summary>
    internal static class TrumpetSpace
    {
        /// <summary>Marge entre la campana i el primer obstacle, en metres.</summary>
        public const float Margin = 0.2f;

        /// <summary>
        /// Smallest scale factor Fit hands out; a placement that needs less is marked not Ok.
        /// </summary>
        public const float MinFit = 0.3f;

        private static float Bell => TrumpetDeformer.BellStartFraction;
        /// <summary>
        /// Negative settings count as 0. Bell plus 0.87 is 1, so RestLength at factor 1 is
        /// ModelLength times scale. With ModelLength 0.58, scale 1 and a setting of 0.5, Stretch is
        /// 0.6 and BodyLength is 0.58 × 1.6 = 0.928 m.
        /// </summary>
        private static float Stretch => 1.2f * Mathf.Max(0f, Plugin.Cfg.BlowShaftStretch.Value);

        /// <summary>Llargada de la trompeta amb el rajol estirat, en metres.</summary>
        public static float BodyLength(float scale, float lengthFactor = 1f)
            => TrumpetFactory.ModelLength * scale * (Bell + (0.87f + Stretch) * lengthFactor);

        /// <summary>Llargada de la trompeta amb el rajol sense estirar, en metres.</summary>
        public static float RestLength(float scale, float lengthFactor = 1f)
            => TrumpetFactory.ModelLength * scale * (Bell + 0.87f * lengthFactor);

        /// <summary>Radi de l'esfera amb què es comprova l'espai, en metres.</summary>
        public static float CastRadius(float scale) => 0.6f * TrumpetFactory.BellRadius * scale;

        /// <summary>Espai lliure des de <paramref name="origin"/> en <paramref name="dir"/> fins
        /// al primer obstacle o fins a <paramref name="maxDist"/>, amb un raig i,
        /// si el radi ho val, una esfera.</summary>
        public static float Free(Vector3 origin, Vector3 dir, float maxDist, float radius)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || maxDist <= 0f) return maxDist;
            int layers = round.collidersAndRoomMaskAndDefault;
            float dist = maxDist;
            if (Physics.Raycast(origin, dir, out RaycastHit hit, maxDist, layers, QueryTriggerInteraction.Ignore))
                dist = hit.distance;
            // The sphere only searches up to the ray's hit and catches edges the thin ray slips
            // past; radii of 0.01 or less skip it.
            if (radius > 0.01f && dist > 0f
                && Physics.SphereCast(origin, radius, dir, out hit, dist, layers, QueryTriggerInteraction.Ignore))
                dist = Mathf.Min(dist, hit.distance);
            return dist;
        }

        /// <summary>Col·loca la trompeta davant de <paramref name="head"/>: si no hi
        /// cap a <paramref name="desiredDist"/>, s'escurça el rajol fins a
        /// <paramref name="minLength"/> i després s'escala fins a MinFit; si ni
        /// així hi cap, la col·locació no és vàlida.</summary>
        public static Placement Fit(Vector3 head, Vector3 dir, float desiredDist, float minDist,
            float scale, float minLength = 1f, bool blastsOnHead = false)
        {
            float modelL = TrumpetFactory.ModelLength;    // m, a escala 1
            float bell = modelL * Bell;
            float rest = modelL * 0.87f;
            float full = modelL * (0.87f + Stretch);
            float shaft = blastsOnHead ? rest : full;
            // The probe reaches past the wanted distance by the longest body plus Margin, so room
            // is the free distance left once the margin is held back.
            float cast = Free(head, dir,
                desiredDist + scale * (bell + Mathf.Max(shaft, full)) + Margin,
                CastRadius(scale));
            float room = cast - Margin;
            float minD = minDist, fit = 1f;
            float length = 1f;
            bool ok = true;
            float trimS = scale * (bell + shaft);
            float headS = blastsOnHead ? scale * (bell + full) : 0f;
            // With blastsOnHead the shaft counted is the rest length, but the fully stretched body
            // must still fit in room.
            if (room - trimS >= minDist && headS <= room)
            {
                minD = Mathf.Min(desiredDist, room - trimS);
            }
            else
            {
                // The shaft is shrunk first (length factor sc, down to minLength), then the whole
                // trumpet is scaled down. Example: ModelLength 0.58, Stretch 0.6, scale 1, minDist
                // 0.3 and room 0.8 give sc = (0.5 - 0.0754) / 0.8526 ≈ 0.498. With minLength 0.4
                // the shaft shrinks to that; with minLength 1 the fit becomes 0.5 / 0.928 ≈ 0.54.
                // Either way the distance stays at minDist.
                float sc = (room - minDist) / scale - bell;
                sc /= shaft;
                if (blastsOnHead)
                    sc = Mathf.Min(sc, (room / scale - bell) / full);
                if (minLength < 1f && sc >= minLength)
                {
                    length = Mathf.Min(1f, sc);
                }
                else
                {
                    length = minLength;
                    float common = (room - minDist) / (bell + shaft * minLength);
                    if (blastsOnHead)
                        common = Mathf.Min(common, room / (bell + full * minLength));
                    fit = Mathf.Min(1f, common / scale);
                    if (fit < MinFit)
                    {
                        fit = MinFit;
                        // When even MinFit does not fit, the distance is the larger of half the
                        // probe (capped at 0.5 m) and the room left after a MinFit body.
                        float rem = Mathf.Max(Mathf.Min(0.5f, cast * 0.5f),
                                              room - scale * MinFit * (bell + shaft * minLength));
                        minD = rem;
                        ok = false;
                    }
                }
            }
            // Ok adds 10, so any valid placement outranks an invalid one. The rest rewards scale,
            // shaft length and reaching the wanted distance, e.g. 10 + 4 + 1.5 × 0.498 + 0.3 ≈
            // 15.05 for the shortened example.
            return new Placement
            {
                Pos = head + dir * minD,
                Dist = minD,
                Fit = fit,
                Length = length,
                Ok = ok,
                Score = (ok ? 10f : 0f) + 4f * fit + 1.5f * length
                      + Mathf.Min(1f, minD / Mathf.Max(0.01f, desiredDist)),
            };
        }
        public struct Placement
        {
            public Vector3 Pos;
            public float Dist;
            public float Fit;
            public float Length;
            public bool Ok;
            public float Score;
        }
    }
}
