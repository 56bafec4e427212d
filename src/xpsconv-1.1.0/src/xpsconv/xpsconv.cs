/*
 * Converts an XPS file into one image file and one text file per page, both written to the
 * directory that holds the source file. Main checks three arguments (source path, DPI, bit count),
 * clamps the DPI to 100–600, maps the bit count to an image format, and then runs ConvertTo on an
 * STA thread. ConvertTo renders the images first and then extracts the text. XpsConversion carries
 * the path, DPI and format as public fields, which must be set before the thread starts.
 * ImageWriter wraps one encoder per output file, and every output name is the zero-based page
 * index padded to eight digits.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using System.IO;
using System.Text;

namespace XpsConversion
{
	class Program
	{
		static void Main(string[] args)
		{
			// コマンドライン引数
			// [0] 変換元XPSファイル名
			// [1] 出力解像度(DPI)
			// [2] 出力画像ビット数(1/8/24)
			// 出力画像ファイル
			// ** 出力画像ビット数
			// 変換先XPSファイル名のディレクトリ
			// ** 以下のファイル名
			// ** 変換先XPSファイル名_ページ番号.拡張子

			XpsConversion conv = null;
			// A non-numeric DPI or bit count throws inside this block and lands in the catch, so
			// the program exits with no output and no message.
			try
			{
				// Any argument count other than exactly three ends the program silently.
				if (args.Length != 3)
				{
					return;
				}
				conv = new XpsConversion();
				if (conv == null)
				{
					return;
				}

				// XPS文書の変換
				conv.xpsFilePath = args[0];
				if (File.Exists(conv.xpsFilePath) == false)
				{
					return;
				}

				// 出力解像度(DPI)
				conv.nDpi = Convert.ToInt32(args[1]);
				// Clamping example: "50" becomes 100, "1200" becomes 600, and "300" stays 300.
				if (conv.nDpi < 100)
				{
					conv.nDpi = 100;
				}
				if (conv.nDpi > 600)
				{
					conv.nDpi = 600;
				}

				// 出力画像ビット数
				conv.Imagetype = conv.GetImageType(args[2]);
			}
			catch
			{
				return;
			}

			// 別スレッドで起動
			System.Threading.Thread t = new System.Threading.Thread(conv.ConvertTo);
			// WPF objects such as the page visuals and RenderTargetBitmap must be used on an STA
			// thread, so the conversion runs on this thread rather than on Main's thread.
			t.SetApartmentState(System.Threading.ApartmentState.STA);
			t.Start();
		}
	}

	/// <summary>
	/// 画像を書き出すクラス
	/// </summary>
	class ImageWriter
	{
		public ImageWriter(ImageType type)
		{
			// Any type without its own case, including FILE_BMP, gets a TIFF encoder.
			switch (type)
			{
				case ImageType.FILE_TIF:
					imageEncoder = new TiffBitmapEncoder();
					break;
				case ImageType.FILE_PNG:
					imageEncoder = new PngBitmapEncoder();
					break;
				case ImageType.FILE_JPG:
					imageEncoder = new JpegBitmapEncoder();
					break;
				default:
					imageEncoder = new TiffBitmapEncoder();
					break;
			}
		}

		/// <summary>
		/// 1ページを追加書き込み用に使用する。
		/// </summary>
		/// <param name="imageFrame">書き込む対象の画像。</param>
		public virtual void AddPage(BitmapFrame imageFrame)
		{
			// Frames accumulate in the encoder until Write is called; the image conversion adds
			// exactly one frame per writer.
			imageEncoder.Frames.Add(imageFrame);
		}

		/// <summary>
		/// 指定した画像をディスクに書き込む。
		/// </summary>
		/// <param name="imageFilename">画像ファイル名。</param>
		public virtual void Write(string imageFilename)
		{
			//save the RenderTargetBitmap to a file

			using (FileStream fs = new FileStream(imageFilename, FileMode.Create, FileAccess.Write))
			{
				// Save encodes every frame added so far into the stream, creating the file or
				// overwriting an existing one.
				imageEncoder.Save(fs);
				fs.Close();
			}
		}

		BitmapEncoder imageEncoder;
	}

	public enum ImageType
	{
		FILE_TIF = 1,	// Tiff
		FILE_BMP = 2,	// Bmp
		FILE_JPG = 3,	// Jpeg
		FILE_PNG = 4	// Png
	}

	class XpsConversion
	{
		// 変換元ファイル
		public string xpsFilePath;
		// 変換後解像度
		public int nDpi;
		// 変換後画像形式
		public ImageType Imagetype;

		/// <summary>
		/// The mapping is 1 to TIF, 8 to PNG, 24 to JPG, and any other number to TIF; a non-numeric
		/// string throws out of Convert.ToInt32 instead.
		/// </summary>
		public ImageType GetImageType(string bitCnt)
		{
			ImageType type;

			int nBitCnt = Convert.ToInt32(bitCnt);
			switch (nBitCnt)
			{
				case 1:
					type = ImageType.FILE_TIF;
					break;
				case 8:
					type = ImageType.FILE_PNG;
					break;
				case 24:
					type = ImageType.FILE_JPG;
					break;
				default:
					type = ImageType.FILE_TIF;
					break;
			}

			return type;
		}

		private string GetImageExtension(ImageType type)
		{
			string extension;

			switch (type)
			{
				case ImageType.FILE_TIF:
					extension = ".tif";
					break;
				case ImageType.FILE_PNG:
					extension = ".png";
					break;
				case ImageType.FILE_JPG:
					extension = ".jpg";
					break;
				default:
					extension = "tif";
					break;
			}

			return extension;
		}

		/// <summary>
		/// xpsファイルの総ページ数を取得する
		/// </summary>
		/// <returns></returns>
		private int GetTotalPages()
		{
			// The page count is the sum of FixedPages over every fixed document in the sequence;
			// if opening or reading fails, the count is 0 and the image conversion writes nothing.
			if (xpsFilePath == null)
			{
				return 0;
			}

			int nPage = 0;
			XpsDocument xpsDocument = null;
			try
			{
				xpsDocument = new XpsDocument(xpsFilePath, FileAccess.Read);

				// 総ページ数を取得
				foreach (IXpsFixedDocumentReader fixedDocument in xpsDocument.FixedDocumentSequenceReader.FixedDocuments)
				{
					nPage += fixedDocument.FixedPages.Count;
				}
			}
			catch
			{
				nPage = 0;
			}
			finally
			{
				if (xpsDocument != null)
				{
					xpsDocument.Close();
					xpsDocument = null;
				}
			}

			if (xpsDocument != null)
			{
				xpsDocument.Close();
				xpsDocument = null;
			}

			return nPage;
		}

		/// <summary>
		/// 変換クラスを起動する
		/// </summary>
		public void ConvertTo()
		{
			// 画像ファイルに変換する
			ConvertToImage();

			// テキストファイルに変換する
			ConvertToText();
		}

		/// <summary>
		/// テキストファイルに変換する
		/// </summary>
		private void ConvertToText()
		{
			XpsDocument xpsDocument = null;
			try
			{
				// XPSファイルを開く
				xpsDocument = new XpsDocument(xpsFilePath, FileAccess.Read);
				// Pages are read from the first fixed document, while the loop bound comes from
				// the paginator of the whole sequence.
				IXpsFixedDocumentReader fixedDocument = xpsDocument.FixedDocumentSequenceReader.FixedDocuments[0];
				FixedDocumentSequence sequence = xpsDocument.GetFixedDocumentSequence();
				string destination = System.IO.Path.GetDirectoryName(xpsFilePath);

				for (int imageIndex = 0; imageIndex < sequence.DocumentPaginator.PageCount; imageIndex++)
				{
					// ページ毎に繰り返し
					IXpsFixedPageReader page = fixedDocument.FixedPages[imageIndex];

					StringBuilder builder = new StringBuilder();

					// 文字情報を取得
					System.Xml.XmlReader reader = page.XmlReader;
					if (reader != null)
					{
						while (reader.Read() == true)
						{
							// The UnicodeString of every Glyphs element is appended in markup
							// order with no separator, so a page's text runs together.
							if (reader.Name == "Glyphs")
							{
								// 文字情報を抽出
								if (reader.HasAttributes == true)
								{
									// 文字列を取得
									string unicode = reader.GetAttribute("UnicodeString");
									if (unicode != null)
									{
										// バッファに蓄積
										builder.Append(unicode);
									}
								}
							}
						}
					}

					// ページ数から使用するファイル名を作成する
					string TextFileName = imageIndex.ToString("00000000") + ".txt";

					// ファイルを出力する
					StreamWriter sw = new StreamWriter (System.IO.Path.Combine(destination, TextFileName), false, System.Text.Encoding.GetEncoding("shift_jis"));
					if (sw != null)
					{
						sw.Write(builder.ToString());
						sw.Close();
					}
				}
			}
			catch
			{
			}
			finally
			{
				if (xpsDocument != null)
				{
					xpsDocument.Close();
					xpsDocument = null;
				}
			}

			if (xpsDocument != null)
			{
				xpsDocument.Close();
				xpsDocument = null;
			}
		}

		/// <summary>
		/// XPSファイルを別の画像ファイルに変換する
		/// </summary>
		private void ConvertToImage()
		{
			// xpsファイルの総ページ数を取得する
			int nTotalPages = GetTotalPages();

			// XPSファイルを開く
			XpsDocument xpsDocument = null;
			RenderTargetBitmap imageTarget = null;
			DocumentPage xpsPage = null;

			// Any error ends the image conversion silently, and files already written stay on
			// disk.
			try {
				xpsDocument = new XpsDocument (xpsFilePath, FileAccess.Read);

				// 文書を変換
				foreach (DocumentReference xpsDoc in xpsDocument.GetFixedDocumentSequence().References)
				{
					// 出力解像度
					double factor = (this.nDpi / 96.0);

					// 保存先パス
					string destination = System.IO.Path.GetDirectoryName (xpsFilePath);

					// ページ毎に繰り返し
					for (int imageIndex = 0 ; imageIndex < nTotalPages; imageIndex++)
					{
						// ページ取得
						xpsPage = xpsDoc.GetDocument (true).DocumentPaginator.GetPage (imageIndex);

						// 拡大して変換
						imageTarget = new RenderTargetBitmap ((int)((xpsPage.Size.Width + 1) * factor), 
							(int)((xpsPage.Size.Height + 1) * factor), this.nDpi, this.nDpi, PixelFormats.Pbgra32);
						// 高画質モードで保存する場合に必要
						((UIElement)xpsPage.Visual).UpdateLayout();
						imageTarget.Render(xpsPage.Visual);

						// A new writer is created for each page, so every image file holds a
						// single frame.
						ImageWriter writer = new ImageWriter (Imagetype);
						writer.AddPage (BitmapFrame.Create (imageTarget));		//BitmapFrameはEncodingするのに必要

						// 出力ファイル名を作成
						string extent = GetImageExtension (Imagetype);
						// For example, index 12 with PNG output gives 00000012.png.
						string fileName = imageIndex.ToString ("00000000") + extent;

						// ファイル指定を作成
						string renameFileName = Path.Combine (destination, fileName);

						// ファイルを書き込み
						writer.Write (renameFileName);

						// バッファクリア
						imageTarget = null;
					}

					// 使用済みのページを解除
					xpsPage.Dispose ();
					xpsPage = null;
				}

				// バッファクリア
				imageTarget = null;
			}
			catch
			{
			}
			finally
			{
				// The document is closed whether or not rendering failed, and ConvertTo then goes
				// on to the text extraction.
				if (xpsDocument != null)
				{
					xpsDocument.Close();
					xpsDocument = null;
				}

				imageTarget = null;
			}

			if (xpsDocument != null)
			{
				xpsDocument.Close();
				xpsDocument = null;
			}

			// バッファクリア
			imageTarget = null;
		}
	}
}
