using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// The pattern a TestControl file runs. CTQ is the ramp and needs no other files.
	/// </summary>
	public enum TestPatternTypeEnum
	{
		CTQ,
		Random,
		WellDefined
	}

	/// <summary>
	/// Base of the test files, serialized as the CTQ report classes are: XmlSerializer, root named
	/// after the class. An object is written to &lt;dir&gt;\&lt;ClassName&gt;_&lt;Id&gt;.xml, because
	/// InitTest takes the type from the file name part before the first '_'.
	/// </summary>
	public abstract class TestItem<T> where T : TestItem<T>
	{
		public string Id { get; set; }

		protected virtual string FileName { get { return typeof(T).Name + "_" + Id + ".xml"; } }

		public string Serialize()
		{
			StringWriter stringWriter = new StringWriter();
			XmlSerializer serializer = new XmlSerializer(typeof(T));
			serializer.Serialize(stringWriter, this);
			return stringWriter.ToString();
		}

		/// <summary>
		/// Written in UTF-16, the encoding the XML declaration of Serialize names.
		/// </summary>
		public void Serialize(string directoryName)
		{
			File.WriteAllText(Path.Combine(directoryName, FileName), Serialize(), Encoding.Unicode);
		}

		/// <summary>
		/// Any failure returns null, as in CTQMessageReport.cs.
		/// </summary>
		public static T Deserialize(string str)
		{
			try
			{
				XmlSerializer xs = new XmlSerializer(typeof(T));
				return (T)xs.Deserialize(new StringReader(str));
			}
			catch
			{
				return null;
			}
		}
	}

	/// <summary>
	/// Chooses the pattern of a test run. Written as TestControl.xml, the name the viewer looks
	/// for in Test\; with no '_' in it, InitTest's scan of the folder skips it.
	/// </summary>
	public class TestControl : TestItem<TestControl>
	{
		public string Name { get; set; }
		public TestPatternTypeEnum PatternType { get; set; }
		public string PatternRandomId { get; set; }
		public string PatternWellDefinedId { get; set; }

		protected override string FileName { get { return "TestControl.xml"; } }
	}

	/// <summary>
	/// A device or file. Line is the camera input (clamped to 1..inputs when used).
	/// </summary>
	public class TestSource : TestItem<TestSource>
	{
		public string Url { get; set; }
		public string ProgId { get; set; }
		public int Line { get; set; }
		public int Coder { get; set; }
	}

	public class TestSourceSalvo : TestItem<TestSourceSalvo>
	{
		public string[] SourceIds { get; set; }
		public int DwellTimeS { get; set; }
	}

	/// <summary>
	/// A tile of the wall; its Id is Line * 100 + Coder.
	/// </summary>
	public class TestTile : TestItem<TestTile>
	{
		public int Line { get; set; }
		public int Coder { get; set; }
	}

	public class TestLayout : TestItem<TestLayout>
	{
		public int Line { get; set; }
		public int Columns { get; set; }
		public int Rows { get; set; }
		public int Thumbnails { get; set; }
	}

	public class TestPatternSingleTile : TestItem<TestPatternSingleTile>
	{
		public string TileId { get; set; }
		public string SourceSalvoId { get; set; }
	}

	public class TestPatternMultipleTiles : TestItem<TestPatternMultipleTiles>
	{
		public string LayoutId { get; set; }
		public string[] PatternSingleTileIds { get; set; }
	}

	public class TestPatternRandom : TestItem<TestPatternRandom>
	{
		public string[] LayoutIds { get; set; }
		public string[] SourceSalvoIds { get; set; }
		public int DwellTimeS { get; set; }
	}

	public class TestPatternWellDefined : TestItem<TestPatternWellDefined>
	{
		public string[] PatternMultipleTilesIds { get; set; }
		public int DwellTimeS { get; set; }
	}
}
