/*
 * Declares the native entry points needed to draw with fixed-function OpenGL into a Win32 window
 * and to place that window inside another. The calls have a required order: get the window's
 * device context with GetDC, pick and set a pixel format with ChoosePixelFormat and
 * SetPixelFormat, then create a context and bind it with wglMakeCurrent before any gl call. Every
 * gl call acts on the context current on the calling thread. Teardown runs in reverse: unbind with
 * a zero context, delete the context, then release the device context.
 */
using System;
using System.Runtime.InteropServices;

namespace CyveRel
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Returns IntPtr.Zero on failure. Each handle obtained here must be given back through
        /// ReleaseDC with the same window handle.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetDC")]
        internal static extern IntPtr GetDC(
            IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        internal static extern Int32 ReleaseDC(
            IntPtr hwnd,
            IntPtr dc);

        /// <summary>
        /// Returns a one-based format index, or 0 if no format fits. The descriptor's nSize must
        /// hold the struct size and nVersion must be 1.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "ChoosePixelFormat")]
        internal static extern Int32 ChoosePixelFormat(
            IntPtr dc,
            ref PixelFormatDescriptor format);

        /// <summary>
        /// A window's pixel format can be set only once, so a second call on the same window with a
        /// different index fails.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "SetPixelFormat")]
        internal static extern bool SetPixelFormat(
            IntPtr dc,
            Int32 index,
            ref PixelFormatDescriptor format);

        [DllImport("gdi32.dll", EntryPoint = "SwapBuffers")]
        internal static extern bool SwapBuffers(
            IntPtr dc);

        /// <summary>
        /// The device context must already have its pixel format set, or this returns IntPtr.Zero.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "wglCreateContext")]
        internal static extern IntPtr wglCreateContext(
            IntPtr dc);

        /// <summary>
        /// Binding is per thread. Passing IntPtr.Zero as the context releases the current binding.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "wglMakeCurrent")]
        internal static extern bool wglMakeCurrent(
            IntPtr dc,
            IntPtr context);

        [DllImport("opengl32.dll", EntryPoint = "wglDeleteContext")]
        internal static extern bool wglDeleteContext(
            IntPtr context);

        /// <summary>
        /// Returns a pointer to a null-terminated ANSI string owned by the driver, which is read
        /// with Marshal.PtrToStringAnsi and never freed. It returns IntPtr.Zero when no context is
        /// current.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glGetString")]
        internal static extern System.IntPtr glGetString(
            UInt32 name);

        /// <summary>
        /// Each call returns one pending error flag and clears it, so draining all errors needs a
        /// loop until it returns 0.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glGetError")]
        internal static extern UInt32 glGetError();

        [DllImport("opengl32.dll", EntryPoint = "glViewport")]
        internal static extern void glViewport(
            Int32 x,
            Int32 y,
            Int32 width,
            Int32 height);

        [DllImport("opengl32.dll", EntryPoint = "glMatrixMode")]
        internal static extern void glMatrixMode(
            UInt32 mode);

        [DllImport("opengl32.dll", EntryPoint = "glLoadIdentity")]
        internal static extern void glLoadIdentity();

        [DllImport("opengl32.dll", EntryPoint = "glOrtho")]
        internal static extern void glOrtho(
            Double left,
            Double right,
            Double bottom,
            Double top,
            Double near,
            Double far);

        /// <summary>
        /// Pushes and pops must balance. The matrix stacks have a fixed depth, and overflow or
        /// underflow only raises a GL error.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glPushMatrix")]
        internal static extern void glPushMatrix();

        [DllImport("opengl32.dll", EntryPoint = "glPopMatrix")]
        internal static extern void glPopMatrix();

        [DllImport("opengl32.dll", EntryPoint = "glTranslated")]
        internal static extern void glTranslated(
            Double x,
            Double y,
            Double z);

        [DllImport("opengl32.dll", EntryPoint = "glScaled")]
        internal static extern void glScaled(
            Double x,
            Double y,
            Double z);

        /// <summary>
        /// Takes sixteen doubles in column-major order. The array is pinned only for the duration
        /// of the call.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glMultMatrixd")]
        internal static extern void glMultMatrixd(
            Double[] values);

        [DllImport("opengl32.dll", EntryPoint = "glClearColor")]
        internal static extern void glClearColor(
            Single r,
            Single g,
            Single b,
            Single a);

        [DllImport("opengl32.dll", EntryPoint = "glClear")]
        internal static extern void glClear(
            UInt32 mask);

        /// <summary>
        /// Each byte is scaled into the 0..1 range, so 255 gives 1.0 and 128 gives about 0.502.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glColor4ub")]
        internal static extern void glColor4ub(
            Byte r,
            Byte g,
            Byte b,
            Byte a);

        /// <summary>
        /// Between glBegin and glEnd only vertex-attribute calls are valid. Calling glGetError
        /// there itself produces an invalid-operation error.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glBegin")]
        internal static extern void glBegin(
            UInt32 mode);

        [DllImport("opengl32.dll", EntryPoint = "glEnd")]
        internal static extern void glEnd();

        [DllImport("opengl32.dll", EntryPoint = "glVertex2d")]
        internal static extern void glVertex2d(
            Double x,
            Double y);

        /// <summary>
        /// The pointer must address three consecutive doubles that stay alive for the call.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glVertex3dv")]
        internal static extern void glVertex3dv(
            IntPtr values);

        [DllImport("opengl32.dll", EntryPoint = "glTexCoord2d")]
        internal static extern void glTexCoord2d(
            Double s,
            Double t);

        [DllImport("opengl32.dll", EntryPoint = "glTexGeni")]
        internal static extern void glTexGeni(
            UInt32 coordinate,
            UInt32 name,
            Int32 value);

        /// <summary>
        /// The array carries the four plane coefficients used to generate the given texture
        /// coordinate.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glTexGendv")]
        internal static extern void glTexGendv(
            UInt32 coordinate,
            UInt32 name,
            Double[] values);

        [DllImport("user32.dll", EntryPoint = "SetParent")]
        internal static extern IntPtr SetParent(
            IntPtr child,
            IntPtr parent);

        /// <summary>
        /// Returns the previous value. A return of 0 can mean either failure or that the previous
        /// value was 0.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        internal static extern Int32 SetWindowLong(
            IntPtr window,
            Int32 index,
            Int32 value);

        [DllImport("user32.dll", EntryPoint = "MoveWindow")]
        internal static extern bool MoveWindow(
            IntPtr window,
            Int32 x,
            Int32 y,
            Int32 width,
            Int32 height,
            bool repaint);

        [DllImport("user32.dll", EntryPoint = "IsWindow")]
        internal static extern bool IsWindow(
            IntPtr window);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        internal static extern bool IsWindowVisible(
            IntPtr window);

        [DllImport("user32.dll", EntryPoint = "GetParent")]
        internal static extern IntPtr GetParent(
            IntPtr window);

        [DllImport("user32.dll", EntryPoint = "GetWindow")]
        internal static extern IntPtr GetWindow(
            IntPtr window,
            UInt32 command);

        /// <summary>
        /// Because SetLastError is true, Marshal.GetLastWin32Error gives the failure code after
        /// this returns false.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos", SetLastError = true)]
        internal static extern bool SetWindowPos(
            IntPtr window,
            IntPtr after,
            Int32 x,
            Int32 y,
            Int32 width,
            Int32 height,
            UInt32 flags);

        /// <summary>
        /// Takes a DPI awareness pseudo-handle and fails if the process awareness is already set.
        /// On systems lacking this export, calling it throws EntryPointNotFoundException.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
        internal static extern bool SetProcessDpiAwarenessContext(
            IntPtr context);

        /// <summary>
        /// Returns the first of count contiguous list names, or 0 on failure. For example, 3 lists
        /// starting at 5 give names 5, 6 and 7.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glGenLists")]
        internal static extern UInt32 glGenLists(
            Int32 count);

        [DllImport("opengl32.dll", EntryPoint = "glNewList")]
        internal static extern void glNewList(
            UInt32 list,
            UInt32 mode);

        [DllImport("opengl32.dll", EntryPoint = "glEndList")]
        internal static extern void glEndList();

        [DllImport("opengl32.dll", EntryPoint = "glCallList")]
        internal static extern void glCallList(
            UInt32 list);

        /// <summary>
        /// Because the array is UInt32[], the type argument must be the unsigned-int GL type, and
        /// count must not exceed the array length.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glCallLists")]
        internal static extern void glCallLists(
            Int32 count,
            UInt32 type,
            UInt32[] lists);

        [DllImport("opengl32.dll", EntryPoint = "glEnableClientState")]
        internal static extern void glEnableClientState(
            UInt32 array);

        [DllImport("opengl32.dll", EntryPoint = "glDisableClientState")]
        internal static extern void glDisableClientState(
            UInt32 array);

        /// <summary>
        /// The pointer addresses client memory that GL reads only when glDrawArrays runs. That
        /// memory must stay valid and unmoved until then, not just for this call.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glVertexPointer")]
        internal static extern void glVertexPointer(
            Int32 size,
            UInt32 type,
            Int32 stride,
            IntPtr pointer);

        [DllImport("opengl32.dll", EntryPoint = "glColorPointer")]
        internal static extern void glColorPointer(
            Int32 size,
            UInt32 type,
            Int32 stride,
            IntPtr pointer);

        [DllImport("opengl32.dll", EntryPoint = "glDrawArrays")]
        internal static extern void glDrawArrays(
            UInt32 mode,
            Int32 first,
            Int32 count);

        /// <summary>
        /// Deletes the names list through list+count-1. Names in that range that were never used
        /// are ignored.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glDeleteLists")]
        internal static extern void glDeleteLists(
            UInt32 list,
            Int32 count);

        [DllImport("opengl32.dll", EntryPoint = "glEnable")]
        internal static extern void glEnable(
            UInt32 cap);

        [DllImport("opengl32.dll", EntryPoint = "glDisable")]
        internal static extern void glDisable(
            UInt32 cap);

        [DllImport("opengl32.dll", EntryPoint = "glBlendFunc")]
        internal static extern void glBlendFunc(
            UInt32 source,
            UInt32 dest);

        [DllImport("opengl32.dll", EntryPoint = "glStencilFunc")]
        internal static extern void glStencilFunc(
            UInt32 func,
            Int32 reference,
            UInt32 mask);

        [DllImport("opengl32.dll", EntryPoint = "glStencilOp")]
        internal static extern void glStencilOp(
            UInt32 fail,
            UInt32 zfail,
            UInt32 pass);

        [DllImport("opengl32.dll", EntryPoint = "glStencilMask")]
        internal static extern void glStencilMask(
            UInt32 mask);

        [DllImport("opengl32.dll", EntryPoint = "glClearStencil")]
        internal static extern void glClearStencil(
            Int32 value);

        /// <summary>
        /// Each byte acts as a GL boolean, where 0 blocks writes to that channel and any other
        /// value allows them.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glColorMask")]
        internal static extern void glColorMask(
            Byte r,
            Byte g,
            Byte b,
            Byte a);

        /// <summary>
        /// Only one UInt32 receives names, so count must be 1. The same limit applies to
        /// glDeleteTextures.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glGenTextures")]
        internal static extern void glGenTextures(
            Int32 count,
            out UInt32 name);

        [DllImport("opengl32.dll", EntryPoint = "glDeleteTextures")]
        internal static extern void glDeleteTextures(
            Int32 count,
            ref UInt32 name);

        [DllImport("opengl32.dll", EntryPoint = "glBindTexture")]
        internal static extern void glBindTexture(
            UInt32 target,
            UInt32 name);

        [DllImport("opengl32.dll", EntryPoint = "glTexParameteri")]
        internal static extern void glTexParameteri(
            UInt32 target,
            UInt32 pname,
            Int32 value);

        /// <summary>
        /// The arguments follow the native order: target, level, internal format, width, height,
        /// border, pixel format, component type, data. So the parameter named type carries the
        /// pixel format, and bytes carries the component type.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glTexImage2D")]
        internal static extern void glTexImage2D(
            UInt32 target,
            Int32 level,
            Int32 format,
            Int32 width,
            Int32 height,
            Int32 border,
            UInt32 type,
            UInt32 bytes,
            IntPtr pixels);

        /// <summary>
        /// With the default unpack alignment of 4, a 5-pixel RGB row of 15 bytes is read as 16.
        /// Tightly packed rows need alignment 1.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glPixelStorei")]
        internal static extern void glPixelStorei(
            UInt32 name,
            Int32 value);

        [DllImport("opengl32.dll", EntryPoint = "glReadBuffer")]
        internal static extern void glReadBuffer(
            UInt32 mode);

        /// <summary>
        /// The array must hold every row, including padding set by the pack alignment, and rows
        /// arrive bottom to top. For example, 4 by 2 RGBA pixels need 32 bytes.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glReadPixels")]
        internal static extern void glReadPixels(
            Int32 x,
            Int32 y,
            Int32 width,
            Int32 height,
            UInt32 format,
            UInt32 type,
            byte[] pixels);

        /// <summary>
        /// Blocks until every queued GL command has completed, so it is needed before reading
        /// results the GPU may still be producing.
        /// </summary>
        [DllImport("opengl32.dll", EntryPoint = "glFinish")]
        internal static extern void glFinish();

        /// <summary>
        /// The fields mirror the native PIXELFORMATDESCRIPTOR in sequential layout. The eight
        /// header bytes, twenty single bytes and three UInt32 values add up to 40 bytes, the value
        /// nSize must hold.
        /// </summary>
        internal struct PixelFormatDescriptor
        {
            public UInt16 nSize;

            public UInt16 nVersion;

            public UInt32 dwFlags;

            public Byte iPixelType;

            public Byte cColorBits;

            public Byte cRedBits;

            public Byte cRedShift;

            public Byte cGreenBits;

            public Byte cGreenShift;

            public Byte cBlueBits;

            public Byte cBlueShift;

            public Byte cAlphaBits;

            public Byte cAlphaShift;

            public Byte cAccumBits;

            public Byte cAccumRedBits;

            public Byte cAccumGreenBits;

            public Byte cAccumBlueBits;

            public Byte cAccumAlphaBits;

            public Byte cDepthBits;

            /// <summary>
            /// Must be nonzero for the stencil calls above to have any buffer to act on.
            /// </summary>
            public Byte cStencilBits;

            public Byte cAuxBuffers;

            public Byte iLayerType;

            public Byte bReserved;

            public UInt32 dwLayerMask;

            public UInt32 dwVisibleMask;

            public UInt32 dwDamageMask;
        }
    }
}
