namespace MasterBoard.UpdSdk
{
	// ドライバ設定 (current_setting.ini)
	public struct UpdDriverFormat
	{
		public int Initialize;
		public int PaperSetting;
		public int PaperWidth;
		public int ReversePrint;
		public int Density;
		public int Compress;
		public int WaterMark;
		public int E_journal;
		public int Autores;
		public int First;
		public int Remote;
		public int Mail;
		public int Timeout;
		public int Mode;
	}
}
