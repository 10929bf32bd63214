using VisualGDB.WPF.Embedded;

/// <summary>
/// What the pages of the ESP-IDF project wizard collect: the ESP-IDF checkout and its folder, the
/// chip (IDF_TARGET) and the example the project starts from, beside the project directory and
/// toolchain that every wizard has.
/// </summary>
public class ESPIDFWizardState : WizardState
{
	public IDFCheckoutDatabase.IDFCheckout Checkout;

	/// <summary>
	/// The folder of the checkout (IDF_PATH of the build).
	/// </summary>
	public string CheckoutDirectory;

	/// <summary>
	/// The chip as IDF_TARGET names it (esp32, esp32s3, ...).
	/// </summary>
	public string IDFTarget;

	/// <summary>
	/// The folder of the chosen example; null: the project is imported.
	/// </summary>
	public string ExampleDirectory;
}
