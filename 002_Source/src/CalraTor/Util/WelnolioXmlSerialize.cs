/*
 * Writes objects to XML files or strings with XmlSerializer and reads them back. Each serializing
 * method suppresses the default xsi/xsd namespace declarations. Every public method rethrows
 * failures as a plain Exception whose message embeds the original text, source and stack trace, so
 * callers cannot catch specific serializer exception types. DeserializeOmitNamespace uses the
 * nested reader to accept elements in any namespace.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace CalraTor
{
	public class WelnolioXmlSerialize
	{
		public static void SerializeToXml(string fileName, object obj)
		{
			Stream stream = null;
			StreamWriter sw = null;

			try
			{
				XmlSerializer xser = new XmlSerializer(obj.GetType());
				// FileMode.Create replaces an existing file, and FileShare.ReadWrite lets other
				// handles keep the file open meanwhile.
				stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
				// Encoding.UTF8 writes a byte order mark ahead of the XML.
				sw = new StreamWriter(stream, Encoding.UTF8);

				XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
				// Mapping the empty prefix to the empty namespace stops XmlSerializer from adding
				// xmlns:xsi and xmlns:xsd to the root.
				namespaces.Add(string.Empty, string.Empty);
				xser.Serialize(sw, obj, namespaces);
			}
			catch(Exception ex)
			{
				throw new Exception(string.Format("SerializeToXml Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
			}
			finally
			{
				if(sw != null)			sw.Close();
				if(stream != null)		stream.Close();
			}
		}

		public static string SerializeToString(object obj)
		{
			string strret = string.Empty;

			XmlSerializer xser = null;
			StringWriter sw = null;
			try
			{
				xser = new XmlSerializer(obj.GetType());
				// StringWriter reports UTF-16, so the declaration in the result reads
				// encoding="utf-16".
				sw = new StringWriter();

				XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
				namespaces.Add(string.Empty, string.Empty);
				xser.Serialize(sw, obj, namespaces);

				strret = sw.ToString();
			}
			catch(Exception ex)
			{
				throw new Exception(string.Format("SerializeToString Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
			}
			finally
			{
				if(sw != null)			sw.Close();
			}
			return strret;
		}

		public static string SerializeToStringOmitDeclaration<T>(T value)
		{
			// Null returns null before any serializer is built.
			if(value == null)		return null;

			try
			{
				// Built from the static type T, not the runtime type, so a derived object passed
				// as its base type must be known to this serializer or Serialize throws.
				XmlSerializer xser = new XmlSerializer(typeof(T));
				
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.OmitXmlDeclaration = true;

				using( StringWriter sw = new StringWriter() )
				{
					using( XmlWriter writer = XmlWriter.Create( sw, settings) )
					{
						XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
						namespaces.Add("", "");
						xser.Serialize(writer, value, namespaces);
					}
					// Read only after the XmlWriter's using block has ended, because disposing the
					// writer flushes its buffered output into sw.
					return sw.ToString();
				}
			}
			catch(Exception ex)
			{
				throw new Exception(string.Format("SerializeToStringOmitDeclaration<T> Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
			}
		}


		public static string SerializeToStringUseMemory(object obj)
		{
			string strret = string.Empty;

			XmlWriter sw = null;
			try
			{
				XmlSerializer xser = new XmlSerializer(obj.GetType());
				XmlWriterSettings xs = new XmlWriterSettings();
				// The declaration is kept here, and the memory stream's bytes are decoded as UTF-8
				// into the returned string.
				xs.OmitXmlDeclaration = false;				// Xml宣言を省略する場合はtrue
				
				using( MemoryStream stream1 = new MemoryStream() )
				{
					StreamWriter sr = new StreamWriter(stream1);

					sw = XmlWriter.Create(sr, xs);

					XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
					namespaces.Add(string.Empty, string.Empty);
					xser.Serialize(sw, obj, namespaces);

					strret = Encoding.UTF8.GetString(stream1.ToArray());
				}
			}
			catch(Exception ex)
			{
				throw new Exception(string.Format("SerializeToStringUseMemory Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
			}
			finally
			{
				if(sw != null)			sw.Close();
			}
			return strret;
		}


		public static T DeserializeFromXml<T>(string FileName)
		{
			Stream stream = null;
			StreamReader sr = null;

			try
			{
				XmlSerializer xser = new XmlSerializer(typeof(T));
				// FileShare.ReadWrite allows reading while another handle has the file open for
				// writing; a missing file arrives as the wrapped exception.
				stream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				// StreamReader still honours a byte order mark, so UTF-8 files with or without a
				// BOM both load.
				sr = new StreamReader(stream, Encoding.UTF8);
				object obj = xser.Deserialize(sr);
				return (T)obj;
			}
			catch(Exception ex)
			{
				throw new Exception(string.Format("DeserializeFromXml<T> Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
			}
			finally
			{
				if(stream != null)		stream.Close();
				if(sr != null)			sr.Close();
			}
		}

		public static T DeserializeUseMemory<T>(string xmlString)
		{
			try
			{
				// The string is encoded to UTF-8 bytes before XmlSerializer parses it.
				using( MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString)) )
				{
					XmlSerializer xser = new XmlSerializer(typeof(T));
					object obj = xser.Deserialize(stream);
					return (T)obj;
				}
			}
			catch(Exception ex)
			{
				throw new Exception(string.Format("DeserializeUseMemory<T> Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
			}
		}


		/// <summary>
		/// 本処理中だけ、デシリアライズのときに名前空間を無視する
		/// </summary>
		public class OmitNamespaceXmlTextReader : XmlTextReader
		{
			public OmitNamespaceXmlTextReader(TextReader reader) : base(reader)
			{
				// With no resolver set, external resources such as a referenced DTD are not
				// fetched.
				XmlResolver = null;
			}

			public override string NamespaceURI
			{
				// Every node reports an empty namespace, so elements written in any namespace
				// still match types declared without one.
				get { return ""; }
			}
		}

		/// <summary>
		/// 名前空間を無視してデシリアライズする
		/// </summary>
		public static T DeserializeOmitNamespace<T>(string xmlString)
		{
			try
			{
				// デシリアライズ（メモリストリームのときは名前空間無しで読み込まれてしまうため名前空間無視）
				XmlSerializer xser = new XmlSerializer(typeof(T));

				using( StringReader sr = new StringReader(xmlString) )
				{
					// Namespaces are stripped by the wrapper reader, not by the serializer, and
					// the using block disposes sr after the object is built.
					object obj = xser.Deserialize(new OmitNamespaceXmlTextReader(sr));
					return (T)obj;
				}
			}
			catch(Exception ex)
			{
				throw new Exception(string.Format("DeserializeOmitNamespace<T> Exception:{0}\r\nSource:{1}\r\nStackTrace:{2}", ex.ToString(), ex.Source, ex.StackTrace));
			}
		}
	}
}
