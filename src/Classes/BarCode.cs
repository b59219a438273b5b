/*
 * Reads a QR code from a bitmap with ZXing and returns its text, or null when nothing is decoded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace Zaldevik.Classes
{
    class BarCode
    {
        public static string DecodeBarCode(Bitmap bitmap)
        {
            try
            {
                // Only QR codes are searched for. AutoRotate, TryInverted and TryHarder also let
                // rotated or light-on-dark codes be read, and PureBarcode false lets the code sit
                // anywhere in a larger photo.
                BarcodeReader reader = new BarcodeReader
                {
                    AutoRotate = true,
                    Options = new DecodingOptions
                    {
                        TryHarder = true,
                        PossibleFormats = new List<BarcodeFormat>
                        {
                            BarcodeFormat.QR_CODE,
                        },
                        PureBarcode = false,
                        ReturnCodabarStartEnd = false,

                    },
                    TryInverted = true,
                };

                Result result = reader.Decode(bitmap);

                if (result != null)
                {
                    Console.WriteLine(result.Text);
                    return result.Text;
                }

            }
            catch 
            {
                
            }

            // Reached when nothing is found and also when the reader throws, because the empty
            // catch turns any exception into null.
            return null;
        }
    }
}
