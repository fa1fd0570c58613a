/*
 * Makes the build menu icons for the mannequin stance pieces. Make poses an offscreen copy of the
 * prefab, gives every renderer one white material, and has RenderManager render it at 256 pixels.
 * Stylize then crops the render to its opaque bounding box, scales that into a 128 pixel square
 * and repaints it as a flat warm figure. The figure is shaded by the render's brightness and laid
 * over a soft dark outline. Sample, At and Blur work on flat row-major float maps and read zero
 * outside their bounds; Fitted does the same crop and scale but keeps the raw colours.
 */
using Jotunn.Managers;
using UnityEngine;

namespace SolteDor
{
	/// <summary>
	/// Piece icons for the mannequin stance variants, rendered from the world model.
	/// </summary>
	internal static class MannequinIcons
	{
		/// <summary>
		/// Side of the finished square icon, in pixels.
		/// </summary>
		internal const int Size = 128;
		internal const int RenderSize = 256;
		/// <summary>
		/// The longer side of the opaque box is scaled to this many pixels, leaving (128 - 118) / 2
		/// = 5 pixels of margin on that axis.
		/// </summary>
		internal const int Fit = 118;
		// The range the fill's shading runs over, from the darkest reading to the brightest.
		private const float ShadeLow = 0.6f;
		/// <summary>
		/// The gain runs linearly between these: a reading of half the brightest gives 0.6 + 0.46 *
		/// 0.5 = 0.83 times the fill.
		/// </summary>
		private const float ShadeHigh = 1.06f;
		private static readonly Color32 Fill = new Color32(215, 153, 72, 255);

		/// <summary>
		/// Poses a copy of the prefab, whitens its materials, renders it and turns the render into
		/// the piece's icon.
		/// </summary>
		internal static bool Make(GameObject prefab, int pose, string name)
		{
			// With no renderer available no icon is made, and false is returned.
			if (GUIManager.IsHeadless())
			{
				return false;
			}
			GameObject clone = null;
			try
			{
				// The flag is cleared right after Instantiate and again in finally, so an
				// exception from Instantiate cannot leave it set for later spawns.
				ZNetView.m_forceDisableInit = true;
				// The copy is placed far below the world at y = -5000.
				clone = Object.Instantiate(prefab, new Vector3(0f, -5000f, 0f), Quaternion.identity);
				ZNetView.m_forceDisableInit = false;
				clone.name = name + "_icon";
				ArmorStand empty = clone.GetComponent<ArmorStand>();
				// The stance is set through the armor stand's pose animator; a prefab without one
				// cannot be posed, so no icon is made.
				Animator animator = empty != null ? empty.m_poseAnimator : null;
				if (animator == null)
				{
					return false;
				}
				// AlwaysAnimate makes the animator evaluate even though the copy is offscreen.
				animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
				animator.SetInteger("Pose", pose);
				// Twelve manual steps of 0.5 seconds give six seconds of animation, so the
				// transition into the pose can settle before the render.
				for (int i = 0; i < 12; i++)
				{
					animator.Update(0.5f);
				}
				Material front = null;
				foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
				{
					// Renderers whose parent's name starts with "Blocks" are hidden and keep their
					// own materials.
					if (renderer.transform.parent != null && renderer.transform.parent.name.StartsWith("Blocks"))
					{
						renderer.enabled = false;
						continue;
					}
					// The whitened copy is made once, from the first renderer that has a material,
					// so the render's brightness comes from lighting alone, which Stylize reads as
					// shading.
					if (front == null && renderer.sharedMaterial != null)
					{
						front = new Material(renderer.sharedMaterial);
						if (front.HasProperty("_MainTex"))
						{
							front.SetTexture("_MainTex", Texture2D.whiteTexture);
						}
						if (front.HasProperty("_Color"))
						{
							front.SetColor("_Color", Color.white);
						}
					}
					Material[] stencil = new Material[renderer.sharedMaterials.Length];
					for (int i = 0; i < stencil.Length; i++)
					{
						stencil[i] = front;
					}
					// Every material slot of the renderer is replaced, so no original colour
					// reaches the render.
					renderer.sharedMaterials = stencil;
				}
				Sprite rendered = RenderManager.Instance.Render(new RenderManager.RenderRequest(clone)
				{
					Rotation = Quaternion.Euler(0f, 160f, 0f),
					Width = RenderSize,
					Height = RenderSize,
					UseCache = false
				});
				// The whitened copy served only this render.
				if (front != null)
				{
					Object.Destroy(front);
				}
				if (rendered == null || rendered.texture == null)
				{
					return false;
				}
				// The pixels are read here, before the render's texture is destroyed below.
				Texture2D icon = Stylize(rendered.texture);
				// The render is read, so it and its texture go.
				Object.Destroy(rendered.texture);
				Object.Destroy(rendered);
				Sprite sprite = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f));
				sprite.name = name + "_icon";
				// The icon goes on the original prefab; the clone is destroyed in finally.
				prefab.GetComponent<Piece>().m_icon = sprite;
				return true;
			}
			catch (System.Exception exception)
			{
				// A failure is logged and reported as false; finally still clears the flag and
				// removes the clone.
				Debug.LogWarning($"[SolteDor] Stance icon {name} not made: {exception.Message}");
				return false;
			}
			finally
			{
				ZNetView.m_forceDisableInit = false;
				if (clone != null)
				{
					// DestroyImmediate removes the clone at once rather than at the end of the
					// frame.
					Object.DestroyImmediate(clone);
				}
			}
		}

		/// <summary>
		/// The render fit into the square.
		/// </summary>
		internal static Color[] Fitted(Texture2D source)
		{
			// w and h start at the width and height and shrink to the leftmost and lowest opaque
			// column and row, while top and bottom grow to the rightmost column and highest row;
			// only alpha above 0.5 counts.
			int w = source.width;
			int h = source.height;
			int top = -1, bottom = -1;
			Color[] pixels = source.GetPixels();
			for (int y = 0; y < source.height; y++)
			{
				for (int x = 0; x < source.width; x++)
				{
					if (pixels[y * source.width + x].a > 0.5f)
					{
						w = Mathf.Min(w, x);
						top = Mathf.Max(top, x);
						h = Mathf.Min(h, y);
						bottom = Mathf.Max(bottom, y);
					}
				}
			}
			Color[] output = new Color[Size * Size];
			// top stays -1 when no pixel passes, and the all-clear square is returned.
			if (top < 0)
			{
				return output;
			}
			float wSpan = top - w + 1f;
			float hSpan = bottom - h + 1f;
			// A box 100 wide and 200 high gives scale 0.59, a 59 by 118 fit, xOffset 34.5 and
			// yOffset 5.
			float scale = Fit / Mathf.Max(wSpan, hSpan);
			float xOffset = (Size - wSpan * scale) / 2f;
			float yOffset = (Size - hSpan * scale) / 2f;
			for (int y = 0; y < Size; y++)
			{
				for (int x = 0; x < Size; x++)
				{
					// Each output pixel centre maps back into source pixels; points more than one
					// pixel outside the box stay clear.
					float sx = w + (x + 0.5f - xOffset) / scale;
					float sy = h + (y + 0.5f - yOffset) / scale;
					if (sx >= w - 1f && sy >= h - 1f && sx <= top + 1f && sy <= bottom + 1f)
					{
						output[y * Size + x] = source.GetPixelBilinear(sx / source.width, sy / source.height);
					}
				}
			}
			return output;
		}

		/// <summary>
		/// The render fit into the square and painted as flat clay: the body in the warm fill,
		/// shaded by how bright the whitened render was, over a soft dark outline taken from the
		/// widened and blurred coverage.
		/// </summary>
		private static Texture2D Stylize(Texture2D source)
		{
			const int output = Size;
			int sourceWidth = source.width;
			int sourceHeight = source.height;
			Color[] pixels = source.GetPixels();
			int w = sourceWidth, h = sourceHeight;
			int top = -1, bottom = -1;
			float[] coverage = new float[sourceWidth * sourceHeight];
			float[] material = new float[sourceWidth * sourceHeight];
			for (int y = 0; y < sourceHeight; y++)
			{
				for (int x = 0; x < sourceWidth; x++)
				{
					Color pixel = pixels[y * sourceWidth + x];
					// Premultiplied by coverage.
					coverage[y * sourceWidth + x] = pixel.a;
					// Luminance weighted 0.3, 0.59 and 0.11, multiplied by alpha so it blends with
					// coverage.
					material[y * sourceWidth + x] = (pixel.r * 0.3f + pixel.g * 0.59f + pixel.b * 0.11f) * pixel.a;
					if (pixel.a > 0.5f)
					{
						w = Mathf.Min(w, x);
						top = Mathf.Max(top, x);
						h = Mathf.Min(h, y);
						bottom = Mathf.Max(bottom, y);
					}
				}
			}
			Texture2D icon = new Texture2D(output, output, TextureFormat.RGBA32, false);
			Color32[] paint = new Color32[output * output];
			// A render with no opaque pixel yields a fully transparent icon.
			if (top < 0)
			{
				icon.SetPixels32(paint);
				icon.Apply();
				return icon;
			}
			float wSpan = top - w + 1f;
			float hSpan = bottom - h + 1f;
			float scale = Fit / Mathf.Max(wSpan, hSpan);
			float xOffset = (output - wSpan * scale) / 2f;
			float yOffset = (output - hSpan * scale) / 2f;
			float[] shade = new float[output * output];
			float[] reading = new float[output * output];
			// The readings of the well covered pixels, for the brightest of them to be taken from.
			System.Collections.Generic.List<float> all = new System.Collections.Generic.List<float>();
			for (int y = 0; y < output; y++)
			{
				for (int x = 0; x < output; x++)
				{
					// The 0.5 shift lines up with Sample, which treats an integer position as a
					// pixel centre.
					float sx = w + (x + 0.5f - xOffset) / scale - 0.5f;
					float sy = h + (y + 0.5f - yOffset) / scale - 0.5f;
					float covered = Sample(coverage, sourceWidth, sourceHeight, sx, sy);
					float colour = Sample(material, sourceWidth, sourceHeight, sx, sy);
					int at = y * output + x;
					shade[at] = covered;
					// Dividing the sampled reading by the sampled coverage gives back the
					// brightness, so edges do not darken toward transparent black; near-zero
					// coverage reads as 0.
					reading[at] = covered > 0.001f ? colour / covered : 0f;
					if (covered > 0.5f)
					{
						all.Add(reading[at]);
					}
				}
			}
			all.Sort();
			// The 95th percentile rather than the very brightest, so a few stray pixels do not set the scale.
			float brightest = all.Count > 0 ? Mathf.Max(0.05f, all[Mathf.Min(all.Count - 1, (int)(all.Count * 0.95f))]) : 1f;
			float[] holes = new float[output * output];
			for (int y = 0; y < output; y++)
			{
				for (int x = 0; x < output; x++)
				{
					// The 5 by 5 maximum widens the coverage by two pixels on every side, forming
					// the outline's base.
					float dig = 0f;
					for (int dy = -2; dy <= 2; dy++)
					{
						for (int dx = -2; dx <= 2; dx++)
						{
							int nx = x + dx, ny = y + dy;
							if (nx >= 0 && ny >= 0 && nx < output && ny < output)
							{
								dig = Mathf.Max(dig, shade[ny * output + nx]);
							}
						}
					}
					holes[y * output + x] = Mathf.Clamp01(dig);
				}
			}
			// Blurring the widened coverage softens the outline's edge.
			float[] masked = Blur(holes, output, output, 1.6f);
			for (int i = 0; i < paint.Length; i++)
			{
				float form = Mathf.Clamp01(reading[i] / brightest);
				float shadeGain = ShadeLow + (ShadeHigh - ShadeLow) * form;
				float cover = Mathf.Clamp01(shade[i]);
				float shadow = masked[i] * 0.5882353f;
				// The body over the outline.
				float alpha = cover + shadow * (1f - cover);
				// This blends the body over the outline and divides by alpha, leaving an
				// unpremultiplied colour: cover 1 gives the shaded fill, and cover 0 gives the
				// outline colour at the shadow's alpha.
				Color colour = alpha > 1e-05f
					? (new Color(Fill.r / 255f * shadeGain, Fill.g / 255f * shadeGain, Fill.b / 255f * shadeGain) * cover
						+ new Color(25f / 255f, 18f / 255f, 12f / 255f) * shadow * (1f - cover)) / alpha
					: Color.clear;
				colour.a = alpha;
				paint[i] = colour;
			}
			icon.SetPixels32(paint);
			icon.Apply();
			return icon;
		}

		/// <summary>
		/// Bilinear sample of a row-major map; neighbours outside the map read 0 through At, so
		/// values fade toward the border.
		/// </summary>
		private static float Sample(float[] map, int w, int h, float x, float y)
		{
			int x0 = Mathf.FloorToInt(x);
			int y0 = Mathf.FloorToInt(y);
			float fx = x - x0;
			float fy = y - y0;
			return Mathf.Lerp(
				Mathf.Lerp(At(map, w, h, x0, y0), At(map, w, h, x0 + 1, y0), fx),
				Mathf.Lerp(At(map, w, h, x0, y0 + 1), At(map, w, h, x0 + 1, y0 + 1), fx), fy);
		}

		/// <summary>
		/// Row-major lookup that returns 0 for any position off the map.
		/// </summary>
		private static float At(float[] map, int w, int h, int x, int y)
		{
			return x >= 0 && y >= 0 && x < w && y < h ? map[y * w + x] : 0f;
		}

		/// <summary>
		/// Separable Gaussian blur, horizontal into across, then vertical into result, with zero
		/// padding; sigma 1.6 gives radius 5 and 11 taps normalised to sum 1.
		/// </summary>
		private static float[] Blur(float[] map, int w, int h, float sigma)
		{
			int radius = Mathf.CeilToInt(sigma * 3f);
			float[] kernel = new float[2 * radius + 1];
			float sum = 0f;
			for (int i = -radius; i <= radius; i++)
			{
				kernel[i + radius] = Mathf.Exp(-(i * i) / (2f * sigma * sigma));
				sum += kernel[i + radius];
			}
			for (int i = 0; i < kernel.Length; i++)
			{
				kernel[i] /= sum;
			}
			float[] across = new float[w * h];
			float[] result = new float[w * h];
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					float total = 0f;
					for (int i = -radius; i <= radius; i++)
					{
						total += kernel[i + radius] * At(map, w, h, x + i, y);
					}
					across[y * w + x] = total;
				}
			}
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					float total = 0f;
					for (int i = -radius; i <= radius; i++)
					{
						total += kernel[i + radius] * At(across, w, h, x, y + i);
					}
					result[y * w + x] = total;
				}
			}
			return result;
		}
	}
}
