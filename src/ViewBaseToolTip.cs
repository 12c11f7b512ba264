namespace PeldaRo
{
    partial class ViewBase
    {
        #region Protected Functions

        /// <summary>
        /// Tooltip of a modified cell: its original (flash) and modified (RAM) value in display
        /// units, scaled like the grid.
        /// </summary>
        protected string GenerateToolTip(int aFlashValue, int aRamValue, int aRow, int aCol)
        {
            double lFlash = (aFlashValue + m_DisplayOffset[aRow, aCol]) * m_DisplayValueFactor[aRow, aCol];
            double lRam = (aRamValue + m_DisplayOffset[aRow, aCol]) * m_DisplayValueFactor[aRow, aCol];

            return m_Str.PopupOriginal + " " + System.Math.Round(lFlash, m_DisplayNrOfDecimals).ToString("N" + m_DisplayNrOfDecimals) + "\n" +
                   m_Str.PopupModified + " " + System.Math.Round(lRam, m_DisplayNrOfDecimals).ToString("N" + m_DisplayNrOfDecimals);
        }

        #endregion
    }
}
