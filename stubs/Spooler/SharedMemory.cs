// Stand-in for the SK-1 printer status manager's named shared memory: a file of that name in the spooler folder
// (see DllWrapper.Folder). It exists only while a status manager has created it; Open fails otherwise.
using System.IO;

namespace MasterBoard.UpdSdk
{
	enum SharedMemoryAccessMode
	{
		Write
	}

	class SharedMemory
	{
		readonly FileStream stream;

		SharedMemory(FileStream stream)
		{
			this.stream = stream;
		}

		public static SharedMemory Open(string name, SharedMemoryAccessMode mode)
		{
			return new SharedMemory(new FileStream(Path.Combine(DllWrapper.Folder, name), FileMode.Open, FileAccess.Write));
		}

		public void WriteInt32(int offset, int value)
		{
			stream.Position = offset;
			new BinaryWriter(stream).Write(value);
			stream.Flush();
		}

		public void Close()
		{
			stream.Close();
		}
	}
}
