// A small stand-in for the SourceGrid / DevAge.Drawing grid library, written from how PeldaRo
// calls it. This file holds the DevAge.Drawing part: the text alignment of a cell and its border.
using System;
using System.Drawing;

namespace DevAge.Drawing
{
    #region ContentAlignment

    /// <summary>
    /// Where a cell's text is placed inside the cell. Callers always write the name in full
    /// (DevAge.Drawing.ContentAlignment), because System.Drawing has a type of the same name.
    /// </summary>
    public enum ContentAlignment
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }

    #endregion

    #region BorderLine

    /// <summary>
    /// One side of a cell border: a colour and a width in pixels. A width of 0 draws nothing.
    /// </summary>
    public struct BorderLine
    {
        #region Variables

        private Color m_Color;
        private int m_Width;

        #endregion

        #region Constructors

        public BorderLine(Color aColor, int aWidth)
        {
            m_Color = aColor;
            m_Width = aWidth < 0 ? 0 : aWidth;
        }

        public BorderLine(Color aColor) : this(aColor, 1)
        {
        }

        #endregion

        #region Properties

        public Color Color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public int Width
        {
            get { return m_Width; }
            set { m_Width = value < 0 ? 0 : value; }
        }

        #endregion
    }

    #endregion

    #region RectangleBorder

    /// <summary>
    /// The four sides of a cell border.
    /// </summary>
    public struct RectangleBorder
    {
        #region Variables

        private BorderLine m_Top;
        private BorderLine m_Bottom;
        private BorderLine m_Left;
        private BorderLine m_Right;

        #endregion

        #region Constructors

        public RectangleBorder(BorderLine aTop, BorderLine aBottom, BorderLine aLeft, BorderLine aRight)
        {
            m_Top = aTop;
            m_Bottom = aBottom;
            m_Left = aLeft;
            m_Right = aRight;
        }

        /// <summary>
        /// The same line on all four sides.
        /// </summary>
        public RectangleBorder(BorderLine anAllSides) : this(anAllSides, anAllSides, anAllSides, anAllSides)
        {
        }

        #endregion

        #region Properties

        public BorderLine Top
        {
            get { return m_Top; }
            set { m_Top = value; }
        }

        public BorderLine Bottom
        {
            get { return m_Bottom; }
            set { m_Bottom = value; }
        }

        public BorderLine Left
        {
            get { return m_Left; }
            set { m_Left = value; }
        }

        public BorderLine Right
        {
            get { return m_Right; }
            set { m_Right = value; }
        }

        #endregion
    }

    #endregion
}
