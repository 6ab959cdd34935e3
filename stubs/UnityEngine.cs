/*
 * Stand-in for the Unity engine: only the members the plug-in uses, enough for it to run outside
 * the game. The host advances Time.unscaledTime itself and calls Awake, Update and OnDestroy by
 * name through SendMessage.
 */
using System;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>A component whose Awake, Update and OnDestroy the host calls by name.</summary>
	public class MonoBehaviour
	{
		/// <summary>Calls this component's method of that name, public or not, with no arguments.</summary>
		public void SendMessage(string methodName)
		{
			MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (method == null) throw new MissingMethodException(GetType().Name, methodName);
			try { method.Invoke(this, null); }
			catch (TargetInvocationException e) { throw e.InnerException; }
		}
	}

	public static class Time
	{
		/// <summary>Seconds since the start, moved on by the host.</summary>
		public static float unscaledTime;
	}

	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public float sqrMagnitude => x * x + y * y + z * z;
	}

	public static class Mathf
	{
		public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
		public static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);
	}

	public struct Rect
	{
		public Rect(float x, float y, float width, float height) { }
	}

	public enum TextureFormat { RGBA32 }

	/// <summary>A texture that only knows its size; nothing is drawn here.</summary>
	public class Texture2D
	{
		public int width { get; internal set; }
		public int height { get; internal set; }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
	}

	public static class ImageConversion
	{
		/// <summary>Takes the texture's size from the PNG's header; false for data that is no PNG.</summary>
		public static bool LoadImage(Texture2D tex, byte[] data)
		{
			// The signature is 8 bytes, then the IHDR chunk's length and type; width and height are
			// the big-endian ints at 16 and 20.
			if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
			tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
			tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
			return true;
		}
	}

	public class Sprite
	{
		public Texture2D texture { get; private set; }
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
	}
}
