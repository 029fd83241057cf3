using System;
using System.IO;
using System.Text;

namespace BelvaNia
{
	/// <summary>
	///			讀取POS device設定檔的類別
	/// </summary>
    internal class IniReader
    {
		#region Fields
        private StreamReader reader;	// 用來讀取文字
		private const ushort ERROR_FILE_NOT_FOUND = 20103;
        
		// private fields
        private string iniPath = string.Empty;		// 存放設定檔路徑的字串
        private string content = string.Empty;
        #endregion
        /// <summary>
        ///			IniReader class constructor
        /// </summary>
        /// <param name="iniPath">
        ///			設定檔路徑
        /// </param>
        public IniReader(string iniPath)
        {
            this.iniPath = iniPath;
        }
        #region Method
        /// <summary>
        ///			讀取設定檔，並且把內容接到 content
        /// </summary>
        /// <returns>
        ///			如果內容讀取完成，會傳回0，否則傳回ERROR_FILE_NOT_FOUND
        /// </returns>
        public ushort LoadIni()
        {
			ushort ret = 0;
			if (!string.IsNullOrEmpty(iniPath) && File.Exists(iniPath))
			{
				this.reader = new StreamReader(iniPath);
			
				// 接收文字
				this.content = reader.ReadToEnd();
			
				// 關閉reader
				this.reader.Close();

				if (!this.content.EndsWith("\r\n"))
					this.content += "\r\n";
			}
			else
				ret = ERROR_FILE_NOT_FOUND;
			
			return ret;
		}
		/// <summary>
		///			把content的內容存到設定檔裡面(覆寫原本的內容)
		/// </summary>
		public void SaveIni()
		{
			if (!string.IsNullOrEmpty(this.iniPath))
			{
				// 打開StreamWriter，而且append是false，所以會把原本檔案裡面的內容刪除，再將content寫進去
				StreamWriter writer = new StreamWriter(this.iniPath, false, new UTF8Encoding(false));
				writer.Write(content);
				writer.Close();
			}
		}
		/// <summary>
		///			讀取設定檔的參數
		/// </summary>
		/// <param name="section">
		///			section名稱
		/// </param>
		/// <param name="setting">
		///			參數名稱
		/// </param>
		/// <returns>
		///			參數的值，如果沒有找到，會回傳string.Empty
		/// </returns>
		/// <example>	<!-- 範例檔案 ff.ini -->
		///			[SS32D]
		///			Setting1=value1
		///			Setting2=value2		<!--註解文字 -->
		///			
		///			[SS32D2]
		///			Setting1=value1		<!--註解文字 -->
		///			Setting2=value2
		///			
		///			<!-- 範例檔名 ff.cs -->
		///			string value = ReadSetting("SS32D", "Setting2");
		///			
		///			<!--value == "value2" -->
		/// </example>
		public string ReadSetting(string section, string setting)
		{
			string ln = string.Empty;
			string value = string.Empty;

			if (!string.IsNullOrEmpty(content))
			{
				// 搜尋所需要的section header [section]，並且傳回他在 content 裡面的index
				int pos = content.IndexOf(string.Format("[{0}]", section), 0);
				if (pos >= 0)
				{			// 找尋接下來的換行字符。
					int cutStart = content.IndexOf("\r\n", pos);

					if (cutStart > 0)
					{
						// 如果有任何參數的話，換行字符會出現在函式搜尋的 section header 之後，
						// 而且下一行沒有換行字符，代表一個完整的行(這行最後沒有\r\n)
						int cutEnd = content.IndexOf("\r\n", cutStart + 2);
						if (cutEnd < 0)
							return value;

						//檢查有沒有換行字符，和有沒有下一個section
						ln = content.Substring(cutStart + 2, cutEnd - cutStart - 2);

						// 不斷的從指定section裡面搜尋所需要的參數
						// 如果參數不存在，迴圈會跳到下一個section header{跳出條件不符合(不是section header)，
						// 那就會一直往下搜尋下個section，直到找到是section header為止}
						// 或是任何其他參數被搜尋到{ln不是第一個section的一部分，這裡就會設定為false 也是跳出條件}
						while (!ln.StartsWith("["))
						{
							// 參數的值就是 “=” 和 行完成符號 \r\n 之間的值
							if (ln.StartsWith(setting) && ln.Substring(setting.Length).TrimStart().StartsWith("="))
							{
								int lastQuote = ln.IndexOf("=") + 1;
								value = ln.Substring(lastQuote, ln.Length - lastQuote).Trim();
								break;
							}
							else
							{
								// 在 section 裡面往下找
								cutStart = cutEnd;
								cutEnd = content.IndexOf("\r\n", cutStart + 2);
								// 如果沒有下一行，就跳出迴圈
								if (cutEnd < 0)
									break;
								// 檢查這行有沒有換行字符，和有沒有下一個section
								ln = content.Substring(cutStart + 2, cutEnd - cutStart - 2);
							}
						} // end while
					}
				} // end if (pos >= 0)
			} // end if (!string.IsNullOrEmpty(content)) : 如果檔案沒有讀入
			return value;
		}
		/// <summary>
		///			寫入設定檔的參數
		/// </summary>
		/// <param name="section">
		///			section名稱
		/// </param>
		/// <param name="setting">
		///			參數名稱
		/// </param>
		/// <param name="value">
		///			value是要被設定的值，如果value是string.Empty或值為null，則會把設定此參數與值的這一行通通清除
		///			如果value有字串，但指定的 section 或是 setting 不存在，此函式會加入此參數與值
		/// </param>
		public void WriteSetting(string section, string setting, string value)
		{
			if (!string.IsNullOrEmpty(content))
			{
				// 搜尋所需要的section header [section]
				int headPos = content.IndexOf(string.Format("[{0}]", section), 0);
				if (headPos >= 0)
				{   // 在section header裡面搜尋所需要的參數頭[setting=]
					int sectionEnd = content.IndexOf("\r\n[", headPos + 1);
					if (sectionEnd < 0)
						sectionEnd = content.Length;
					int settingHeadPos = content.IndexOf(string.Format("\r\n{0}=", setting), headPos, sectionEnd - headPos);
					if (settingHeadPos >= 0)
						settingHeadPos += 2;

					// 如果所需要的setting是存在的參數，就會有以下的流程
					if (settingHeadPos > 0)
					{
						// 找到第一個換行字符，那一個以前的字串就是真正的參數和值，以後就是註解或是下一個section
						int nCut = content.IndexOf("\r\n", settingHeadPos);
						if (!string.IsNullOrEmpty(value))
						{   // 這一行就是原本的參數和值
							string prv = content.Substring(settingHeadPos, nCut - settingHeadPos).ToString();

							// 這一行就是 因為傳入了的值，而所需要加入的參數和值
							string post = string.Format("{0}={1}", setting, value);

							// 在string object content 裡面，把這一行指定的參數和值換成新的參數和值，這個步驟完成以後，content裡面的所有字串都保持一樣，除了這一行
							content = content.Remove(settingHeadPos, prv.Length).Insert(settingHeadPos, post);
						}
						else
						{
							// 如果為空的話，代表要把此行刪除，就把這一行抓出來，然後取代掉。
							string prv = content.Substring(settingHeadPos, nCut + 2 - settingHeadPos);	// 這裡多取"\r\n"兩個字元
							content = content.Remove(settingHeadPos, prv.Length);
						}
					} // end if (settingHeadPos > 0)
					else	// 這段code的目的是當參數不存在時，為了要加入參數
					{
						if (!string.IsNullOrEmpty(value))
						{
							// 找到第一個換行字符
							int nCut = content.IndexOf("\r\n", headPos);

							// 此行為 新加入的參數與值
							string post = string.Format("{0}={1}\r\n", setting, value);

							// 插入字串
							content = content.Insert(nCut + 2, post);
						}
					} 
				} // end if (headPos >= 0)
				else	// 此段code 之目的為 當section不存在時，加入section
				{
					if (!string.IsNullOrEmpty(value))
					{
						string post = string.Format("[{0}]\r\n{1}={2}\r\n", section, setting, value);

						// 插入字串
						content = content.Insert(0, post);
					}
				}
			} // end if (!string.IsNullOrEmpty(content)) : 如果檔案沒有讀入
		}
        #endregion

    }
}
