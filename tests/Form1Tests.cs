/*
 * xUnit tests that build a Form1 and drive it by calling its non-public handlers through
 * reflection, then check its private fields or count pixels of known colours in the Device's back
 * buffer. Frame is the usual step: it winds the start field back, calls Render and hands out the
 * live bitmap, so a key's effect on the picture is checked by drawing a frame after it. Each test
 * makes its own form, so no state is shared between tests.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace Earth3D.Tests
{
	/// <summary>
	/// Drives Form1 as Main builds it, through its own handlers; private state is read by reflection.
	/// </summary>
	public class Form1Tests
	{
		/// <summary>
		/// Public is included so GetField and GetMethod find a member whether it is private or
		/// public; only instance members are searched.
		/// </summary>
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
		/// <summary>
		/// Matched by Is against the whole ARGB value; the Device outlines at alpha 255, so only
		/// fully opaque pixels of exactly these RGB values count.
		/// </summary>
		static readonly Color Earth = Color.FromArgb(63, 114, 255);
		static readonly Color Moon = Color.FromArgb(165, 165, 165);

		/// <summary>
		/// GetField gives null for an unknown name, so a renamed field makes a test fail with a
		/// NullReferenceException rather than an assertion.
		/// </summary>
		static object Get(object o, string field) { return o.GetType().GetField(field, Private).GetValue(o); }
		static void Set(object o, string field, object value) { o.GetType().GetField(field, Private).SetValue(o, value); }
		/// <summary>
		/// Invoke wraps anything the handler throws in a TargetInvocationException; args must match
		/// the handler's parameters in count and order.
		/// </summary>
		static object Call(object o, string method, params object[] args) { return o.GetType().GetMethod(method, Private).Invoke(o, args); }
		/// <summary>
		/// OnKeyDown is called directly, so no focus or message loop is needed.
		/// </summary>
		static void Key(Form1 form, Keys key) { Call(form, "OnKeyDown", new KeyEventArgs(key)); }

		/// <summary>
		/// Renders one frame, as if the last one was 100 ms ago, and gives the back buffer.
		/// </summary>
		static Bitmap Frame(Form1 form)
		{
			Set(form, "start", Environment.TickCount - 100);
			Call(form, "Render");
			// This is the Device's own bitmap, not a copy, so the next Render draws over it; count
			// its pixels before rendering again.
			return (Bitmap)Get(Get(form, "d3dDevice"), "backBuffer");
		}

		static int Count(Bitmap image, Rectangle area, Func<Color, bool> match)
		{
			int n = 0;
			// Clipping keeps GetPixel in range: the Moon rectangle in the first test starts past
			// mid-width and is a full width wide, so it is cut at the right edge.
			area.Intersect(new Rectangle(Point.Empty, image.Size));
			for (int x = area.Left; x < area.Right; x++)
				for (int y = area.Top; y < area.Bottom; y++)
					if (match(image.GetPixel(x, y)))
						n++;
			return n;
		}

		static Func<Color, bool> Is(Color color) { return c => c.ToArgb() == color.ToArgb(); }

		/// <summary>
		/// A 40x40 square around the middle of the area; an 800x600 area at the origin gives (380,
		/// 280, 40, 40).
		/// </summary>
		static Rectangle Centre(Rectangle area) { return new Rectangle(area.X + area.Width / 2 - 20, area.Y + area.Height / 2 - 20, 40, 40); }

		[Fact]
		public void StartDrawsTheEarthAtTheCentreAndTheMoonOnItsOrbit()
		{
			using (Form1 form = new Form1())
			{
				Assert.Equal("Earth 3D", form.Text);
				// Start is set to now, so the frame is drawn at about zero elapsed time.
				Set(form, "start", Environment.TickCount);
				using (Graphics g = form.CreateGraphics())
					Call(form, "OnPaint", new PaintEventArgs(g, form.ClientRectangle));
				Bitmap frame = (Bitmap)Get(Get(form, "d3dDevice"), "backBuffer");
				Size size = form.ClientSize;
				// The back buffer follows the client size, since the Device builds it from
				// ClientSize.
				Assert.Equal(size, frame.Size);
				Assert.True(Count(frame, Centre(form.ClientRectangle), Is(Earth)) > 0);
				// The Moon must show right of x = width/2 + height/4 and nowhere in the left half.
				Assert.True(Count(frame, new Rectangle(size.Width / 2 + size.Height / 4, 0, size.Width, size.Height), Is(Moon)) > 0);
				Assert.Equal(0, Count(frame, new Rectangle(0, 0, size.Width / 2, size.Height), Is(Moon)));
			}
		}

		[Fact]
		public void AnimationFollowsThePeriodAndPauses()
		{
			using (Form1 form = new Form1())
			{
				// One second has elapsed, so angleE must lie between a tenth and 1.1 tenths of a
				// full turn (about 0.628 to 0.691 rad); the upper bound leaves room for a slow
				// call.
				Set(form, "start", Environment.TickCount - 1000);
				Call(form, "Render");
				float earth = (float)Get(form, "angleE");
				Assert.InRange(earth, 2 * Math.PI * 1.0 / 10, 2 * Math.PI * 1.1 / 10);
				// angleM and angleN follow angleE at fixed fractions: 1/2.4 and 1/2.
				Assert.Equal(earth / 2.4, (float)Get(form, "angleM"), 4);
				Assert.Equal(earth / 2, (float)Get(form, "angleN"), 4);

				// Space pauses, so a frame 100 ms later leaves angleE where it was; a second Space
				// resumes and the next frame moves it on.
				Key(form, Keys.Space);
				Frame(form);
				Assert.Equal(earth, (float)Get(form, "angleE"));
				Key(form, Keys.Space);
				Frame(form);
				Assert.True((float)Get(form, "angleE") > earth);

				// Oemplus takes periodo to 11; two OemMinus presses then bring it to 10/1.1, about
				// 9.09.
				Key(form, Keys.Oemplus);
				Assert.Equal(11, (float)Get(form, "periodo"), 4);
				Key(form, Keys.OemMinus);
				Key(form, Keys.OemMinus);
				Assert.Equal(10 / 1.1, (float)Get(form, "periodo"), 4);
			}
		}

		[Fact]
		public void ViewsFollowKeysAndDoubleClick()
		{
			using (Form1 form = new Form1())
			{
				Size size = form.ClientSize;
				Rectangle left = new Rectangle(0, 0, size.Width / 2, size.Height);
				// View 2 brings the Moon into the left half; view 1 keeps it out, as at start.
				Key(form, Keys.D2);
				Assert.True(Count(Frame(form), left, Is(Moon)) > 0);
				Key(form, Keys.D1);
				Assert.Equal(0, Count(Frame(form), left, Is(Moon)));

				// View 5 splits the client area into four quadrants of w by h, each with the Earth
				// at its centre.
				Key(form, Keys.D5);
				Bitmap frame = Frame(form);
				int w = size.Width / 2, h = size.Height / 2;
				foreach (Point quadrant in new[] { new Point(0, 0), new Point(w, 0), new Point(0, h), new Point(w, h) })
					Assert.True(Count(frame, Centre(new Rectangle(quadrant, new Size(w, h))), Is(Earth)) > 0);

				// A mouse-up in the bottom-right quadrant picks viewport 3 for the double-click,
				// which then shows only that viewport; a second double-click returns to all four.
				Call(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, size.Width - 10, size.Height - 10, 0));
				Call(form, "Form1_DoubleClick", form, EventArgs.Empty);
				Assert.True((bool)Get(form, "onlyOneVP"));
				Assert.Equal(3, Get(form, "vpNumber"));
				Call(form, "Form1_DoubleClick", form, EventArgs.Empty);
				Assert.False((bool)Get(form, "onlyOneVP"));
			}
		}

		[Fact]
		public void DragTurnsAndWheelScalesTheCamera()
		{
			using (Form1 form = new Form1())
			{
				// A drag from (100,100) to (130,90) gives spinX -30 and spinY 10, the mouse
				// movement negated; the move made after the button is up changes neither.
				Call(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 100, 0));
				Call(form, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 130, 90, 0));
				Call(form, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 130, 90, 0));
				Call(form, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 200, 200, 0));
				Assert.Equal(-30, Get(form, "spinX"));
				Assert.Equal(10, Get(form, "spinY"));

				// One notch up (delta 120) gives a cameraDistance of 8.8; twenty notches down stop
				// at 2, which acts as a lower limit.
				Call(form, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
				Assert.Equal(8.8, (float)Get(form, "cameraDistance"), 4);
				for (int i = 0; i < 20; i++)
					Call(form, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
				Assert.Equal(2, (float)Get(form, "cameraDistance"));
			}
		}

		[Fact]
		public void ShadowVolumeIsBuiltAndShownWhileShadowsAreOn()
		{
			using (Form1 form = new Form1())
			{
				Rectangle all = form.ClientRectangle;
				// The stencil pass leaves the colour as it is: only E shows the volume.
				Assert.Equal(0, Count(Frame(form), all, Is(Color.White)));
				// E shows the volume in white; after S no white pixel remains.
				Key(form, Keys.E);
				Assert.True(Count(Frame(form), all, Is(Color.White)) > 0);
				Assert.Equal(72, Get(Get(form, "shadowVolume"), "numVertices"));
				Key(form, Keys.S);
				Assert.Equal(0, Count(Frame(form), all, Is(Color.White)));
			}
		}

		[Fact]
		public void F1TogglesTheFrameRate()
		{
			using (Form1 form = new Form1())
			{
				Rectangle corner = new Rectangle(0, 0, 100, 30);
				Func<Color, bool> yellow = c => c.R > 150 && c.G > 150 && c.B < 100;
				Assert.True(Count(Frame(form), corner, yellow) > 0);
				Key(form, Keys.F1);
				Assert.Equal(0, Count(Frame(form), corner, yellow));
			}
		}

		[Fact]
		public void F12FillsTheScreenAndGivesBackTheWindow()
		{
			using (Form1 form = new Form1())
			{
				Rectangle window = form.Bounds;
				// F12 makes the client area the size of its screen; a second F12 restores the
				// exact window bounds.
				Key(form, Keys.F12);
				Assert.Equal(Screen.FromControl(form).Bounds.Size, form.ClientSize);
				Key(form, Keys.F12);
				Assert.Equal(window, form.Bounds);
			}
		}

		[Fact]
		public void EscapeClosesTheWindow()
		{
			// No using block here, because Escape itself must dispose the form.
			Form1 form = new Form1();
			Key(form, Keys.Escape);
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void ResizeRebuildsTheShadowOverlay()
		{
			using (Form1 form = new Form1())
			{
				// Setting ClientSize fires the Device's Resize handler, which raises DeviceReset;
				// the overlay quad then has its third corner at the new size, (640, 480).
				form.ClientSize = new Size(640, 480);
				object buffer = Get(Get(form, "shadowVolume"), "overlayBuffer");
				CustomVertex.TransformedColored[] quad = (CustomVertex.TransformedColored[])Get(buffer, "vertices");
				Assert.Equal(640, quad[2].Position.X);
				Assert.Equal(480, quad[2].Position.Y);
			}
		}

		[Fact]
		public void SilhouetteOfTheSphereIsExtrudedAlongTheLightAndKept()
		{
			using (Form1 form = new Form1())
			{
				object volume = Get(form, "shadowVolume");
				// The light points along +z and the world matrix is the identity.
				Call(volume, "BuildShadowVolume", Get(form, "mesh1"), new Vector3(0, 0, 1), Matrix.Identity);
				Vector3[] vertices = (Vector3[])Get(volume, "shadowVertices");
				// Light along z: only the meridian edges in the plane z = 0 lie between lit and unlit faces.
				Assert.Equal(72, Get(volume, "numVertices"));
				// Six vertices per quad, twelve quads: near corners 0, 1 and 3 sit at z 0.1 and
				// far corners 2, 4 and 5 at z 100.1, which is 100 further along the light.
				for (int quad = 0; quad < 72; quad += 6)
				{
					foreach (int near in new[] { 0, 1, 3 })
						Assert.Equal(0.1, vertices[quad + near].Z, 4);
					foreach (int far in new[] { 2, 4, 5 })
						Assert.Equal(100.1, vertices[quad + far].Z, 3);
					// Far corner 2 keeps near corner 0's X and far corner 4 keeps near corner 1's
					// Y, so each far corner differs from its near corner only in z.
					Assert.Equal(vertices[quad].X, vertices[quad + 2].X);
					Assert.Equal(vertices[quad + 1].Y, vertices[quad + 4].Y);
				}

				// The same mesh and light keep the volume; another mesh or another light rebuilds it.
				vertices[0] = Vector3.Empty;
				// vertices is the volume's own array, so a rebuild here would overwrite the zero
				// just written.
				Call(volume, "BuildShadowVolume", Get(form, "mesh1"), new Vector3(0, 0, 1), Matrix.Identity);
				Assert.Equal(0, vertices[0].Z);
				// Another mesh gives 0.1 again in the same array, so the array is reused; a light
				// along x moves that offset onto X.
				Call(volume, "BuildShadowVolume", Get(form, "mesh2"), new Vector3(0, 0, 1), Matrix.Identity);
				Assert.Equal(0.1, vertices[0].Z, 4);
				Call(volume, "BuildShadowVolume", Get(form, "mesh2"), new Vector3(1, 0, 0), Matrix.Identity);
				Assert.Equal(0.1, vertices[0].X, 4);
			}
		}
	}
}
