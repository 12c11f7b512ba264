using System.Windows.Forms;

namespace PeldaRo
{
	using System;
	using System.Xml.Serialization;
	using System.Security.Cryptography;
	using SourceGrid;

	// ViewLimits display of limits, input output lamda and egr.
	internal class ViewLimits
	{
		// Strings
		private Strings m_Str;

		// Model and View.
		private Model m_Model;
		/// <summary>
		/// The grid is stored for the limits view, but no cells are created yet.
		/// </summary>
		private SourceGrid.Grid m_GridRef;

		private Util m_Util = new Util();

		//
		// Constructor.
		//
		public ViewLimits(ref Model aModel, ref SourceGrid.Grid aGrid)
		{
			// Init member data.
			m_Model = aModel;
			m_GridRef = aGrid;
		}


		/// <summary>
		/// The body is empty, so this currently does nothing and cannot throw.
		/// </summary>
		private void InitGridControll()
		{
			try
			{
				
			}
			catch (Exception exc)
			{
				MessageBox.Show("ViewLimits: InitGridControll: " + exc.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		//
		// Inits controls.
		//
		public void InitControls()
		{
			// Grid setup is shared with SyncViewWithModel, which calls it again on every sync.
			InitGridControll();
		}
		

		//
		// Inits string table.
		//
		public void InitStrings()
		{
			// Create string object.
			m_Str = new Strings();
		}

		//
		// Synchronizes screen with model.
		//
		public void SyncViewWithModel()
		{
			try
			{
				// Each sync re-runs the grid setup, so that setup must be able to run more than
				// once.
				InitGridControll();
			}
			catch (Exception exc)
			{				
				MessageBox.Show("ViewLimits: SyncViewWithModel " + exc.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
