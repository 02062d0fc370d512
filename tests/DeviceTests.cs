/*
 * Tests for the barcode-reading and camera nodes, each run on a fresh TestHost whose context
 * carries variables from one node run to the next. The barcode test draws a QR code made with
 * ZXing into a gray image, runs one node first on it and then on an all-white image, and checks
 * the decoded text, the not-found message and the Found flag. The camera test saves two PNG frames
 * into the folder mapped to Cam1. It then checks that capture fails before connecting, returns
 * those frames in turn after connecting, and reports not connected after disconnecting.
 */
using Plugin.FlowNodes.Vision.Nodes;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using Xunit;
using ZXing;
using ZXing.Common;

namespace Plugin.FlowNodes.Vision.Tests;

public class DeviceTests
{
    [Fact]
    public async Task BarcodeRead_decodes_a_qr_code_and_reports_a_blank_image()
    {
        using var host = new TestHost();
        var matrix = new BarcodeWriterGeneric { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 120, Height = 120, Margin = 4 } }.Encode("SDM-42");
        // A set module becomes black (0) and an unset one white (255), so the symbol is dark on
        // light with the 4-module margin as its quiet zone.
        host.Put("qr", TestHost.Gray(matrix.Width, matrix.Height, (x, y) => matrix[x, y] ? 0 : 255));
        host.Put("blank", TestHost.Gray(120, 120, (_, _) => 255));
        var node = host.Resolve<BarcodeReadNode>();
        node.InputImage = TestHost.Var("qr");
        node.BarcodeType = "QR";
        node.ResultVariable = TestHost.Var("code");

        var read = await node.ExecuteAsync(host.Context);
        // The same node instance runs again on the white image, so the code_Found checked at the
        // end is the value written by this second, failing run.
        node.InputImage = TestHost.Var("blank");
        var blank = await node.ExecuteAsync(host.Context);

        Assert.Equal("SDM-42", read.Data);
        Assert.Equal("条码未找到", blank.Message);
        Assert.False(host.Context.GetVariable<bool>("code_Found"));
    }

    [Fact]
    public async Task Cameras_return_their_folder_frames_after_connecting()
    {
        using var host = new TestHost(cameras: new() { ["Cam1"] = "frames" });
        Directory.CreateDirectory(host.PathOf("frames"));
        var codec = host.Resolve<IImageCodec>();
        // The two frames are 2 and 3 pixels wide so that each capture can be told apart by its
        // Width alone.
        await codec.SaveAsync(TestHost.Gray(2, 2, (_, _) => 0), host.PathOf("frames/1.png"));
        await codec.SaveAsync(TestHost.Gray(3, 2, (_, _) => 0), host.PathOf("frames/2.png"));
        var capture = host.Resolve<CaptureImageNode>();
        capture.CameraName = "Cam1";
        capture.ResultVariable = TestHost.Var("img");
        var cameraCapture = host.Resolve<CameraCaptureNode>();
        cameraCapture.CameraName = "Cam1";
        var connect = host.Resolve<CameraConnectNode>();
        connect.CameraName = "Cam1";

        var beforeConnect = await capture.ExecuteAsync(host.Context);
        Assert.True((await connect.ExecuteAsync(host.Context)).Success);
        var first = await capture.ExecuteAsync(host.Context);
        // A different node on the same camera runs here, and the expected width 3 means it gets
        // the next file, 2.png, rather than starting again at 1.png.
        var second = await cameraCapture.ExecuteAsync(host.Context);

        Assert.False(beforeConnect.Success);
        Assert.Equal(2, ((CapturedImage)first.Data!).Width);
        Assert.Equal("Cam1", host.Context.GetVariable<CapturedImage>("img")!.CameraId);
        Assert.Equal(3, ((CapturedImage)second.Data!).Width);
        Assert.Equal("Success", second.Port);

        connect.Mode = "Disconnect";
        Assert.True((await connect.ExecuteAsync(host.Context)).Success);
        Assert.Contains("未连接", (await capture.ExecuteAsync(host.Context)).Message);
    }
}
