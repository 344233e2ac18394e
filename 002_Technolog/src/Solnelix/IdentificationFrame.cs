/*
 * Columns are bound by name to properties of the items in the list later passed to
 * attachDataSource. Q is shown in G6 format, and the two public buttons call the actions passed
 * in.
 */
using System;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Расходомеры, найденные на линии, с их параметрами (Identification)
	/// </summary>
	public class IdentificationFrame : DevicesGridFrame
	{
		public readonly System.Windows.Forms.Button searchButton, exitButton;

		public IdentificationFrame(Action onSearch, Action onExit)
		{
			AddColumn("NT", "NT");
			AddColumn("SN", "Зав. №");
			AddColumn("DN", "DN");
			AddColumn("Qmax", "Gв, м³/ч");
			AddColumn("Q", "Q, м³/ч", true, "G6");
			AddColumn("FW_Version", "Версия ПО");
			AddColumn("FW_Checksum", "КС ПО");
			AddColumn("S2", "S2");
			AddColumn("ZS2", "ZS2");
			AddColumn("Activity", "");
			searchButton = AddButton("Поиск", onSearch);
			exitButton = AddButton("Выход", onExit);
		}
	}
}
