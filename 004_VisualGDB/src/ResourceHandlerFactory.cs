/// <summary>
/// Chooses a handler for image requests by the context's run-time type, passing itself to lookup
/// handlers; other requests and contexts go to the base factory.
/// </summary>
internal class ResourceHandlerFactory : HandlerFactory
{
	/// <summary>
	/// Arms match in order, so an image format that fails the check falls through to the later
	/// arms.
	/// </summary>
	public override ResourceHandler a_2_2_2_2_2_2_2_2(ResourceRequest request, HandlerContext context) => request switch
	{
		ImageRequest i => context switch
		{
			ImageTypes.ImageFormat qVar when ImageRequest.g(qVar) => new ImageHandler(i, qVar),
			TypedLookup<ResourceRequest, ImageIndexes.ImageIndex, ImageTypes.ImageOptions>.LookupEntry group => new LookupHandler(request, group, this),
			ImageTypes.ImageOptions appearance => new ImageOptionsHandler(i, appearance),
			_ => base.a_2_2_2_2_2_2_2_2(request, context),
		},
		_ => base.a_2_2_2_2_2_2_2_2(request, context),
	};
}
