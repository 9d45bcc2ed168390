using System.IO;
using System.Text;
using VConfigData.FileFormats;
using Xunit;

namespace Tests.FileFormats
{
	public class ZipTests
	{
		[Fact]
		public void OutputZipFileRoundTripsThroughZipReadFile()
		{
			string zip = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
			var output = new OutputZipFile(zip, true);
			output.PutFile(new MemoryStream(Encoding.UTF8.GetBytes("hello dc3")), "a/b.txt", true);
			output.Close();

			using (var read = Zip.ReadFile(zip, "a/b.txt"))
				Assert.Equal("hello dc3", Encoding.UTF8.GetString(read.ToArray()));
			Assert.Null(Zip.ReadFile(zip, "missing.txt"));
			Assert.Equal("gz text", Zip.GetGZDecompressedString(Zip.GetGZCompressedString("gz text")));
			File.Delete(zip);
		}
	}
}
