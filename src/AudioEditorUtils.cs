using UnityEngine;

/// <summary>
/// Renders a waveform from a float ring buffer into a pixel array as grey intensities, leaving a
/// border of 4 pixels untouched.
/// </summary>
public static class AudioEditorUtils
{
    public static void RenderOscilloscopeToPixels(Circbuf<float> buf, float bufMin, float bufMax, Color[] pixels, int texW, int texH)
    {
        const int oscilloscopeScreenPix = 4;

        // The drawable area is the texture minus the border on each side; a 64-pixel-wide texture
        // gives 56 drawn columns.
        var drawH = texH - 2*oscilloscopeScreenPix;
        var yOffset = oscilloscopeScreenPix;
        var drawW = texW - 2*oscilloscopeScreenPix;
        var xOffset = oscilloscopeScreenPix;
        var sampleCount = buf.size;

        var bufRange = bufMax - bufMin;
        var oneOverDrawW = 1f / drawW;
        var oneOverDrawH = 1f / drawH;


        // Row py maps to a value from bufMin at row 0, rising by bufRange/drawH per row.
        for (int py=0; py<drawH; ++py)
        {
            // pixel in [0,1]
            var val01 = py * oneOverDrawH;
            // val in buf range
            var val = bufMin + val01 * bufRange;

            for (int px=0; px<drawW; ++px)
            {
                // Column px maps to a position in the buffer, px/drawW·size; the integer part is
                // read with GetFrontRelative.
                var sample = px * oneOverDrawW * sampleCount;

                // left
                var buf0 = buf.GetFrontRelative((int)(sample));

                // strength falloff based on distance
                var fo = Mathf.Pow(1.0f-Mathf.Abs(buf0-val)/bufRange, 30);

                // compare with right
                float g;
                if (px < drawW-1)
                {
                    var buf1 = buf.GetFrontRelative((int)(sample)+1);

                    // are we between left and right?
                    if ((val < buf0 && val > buf1) || (val > buf0 && val < buf1))
                    {
                        g = 1f;
                    }
                    else
                    {
                        // otherwise, take max falloff
                        var f = Mathf.Pow(1.0f-Mathf.Abs(buf1-val)/bufRange, 30);
                        g = Mathf.Max(fo, f);
                    }
                }
                else
                {
                    // The last drawn column has no right neighbour, so only its own falloff is
                    // used.
                    g = fo;
                }

                // write black..ish to texture
                if (pixels != null)
                {
                    // Row-major index offset by the border; pixels must hold at least texW·texH
                    // entries.
                    pixels[px + xOffset + (py + yOffset)*texW] = new Color(g,g,g);
                }
            }
        }
    }
}
