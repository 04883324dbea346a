/*
 * Supplies the user-facing texts for a one-time-code sign-in, in which a phone signs in by
 * entering a code shown on an already signed-in computer that then approves it. Each language has
 * one record holding six strings, and all the records live in a private static table keyed by
 * language code. Callers pass a language tag to ForLanguage and get back the record to display.
 * ForLanguage reduces the tag to its primary subtag and maps empty or "system"-style values to the
 * current UI culture. Any language with no entry gets the English record.
 */
namespace pl.elmetix.eViewCore;

/// <summary>
/// Going by the English entry, Title is the heading, Enter asks for the 6-digit code on the phone,
/// and Show goes with the code displayed on the computer. Waiting covers the pending approval,
/// Confirm asks the computer-side user to allow the phone, and Expired reports a code that is
/// invalid, used or expired. Positional record properties are init-only, so a record handed out by
/// ForLanguage cannot be changed in place, even though every caller asking for the same language
/// gets the same cached instance. A caller wanting different wording must make a copy with a
/// with-expression.
/// </summary>
public sealed record OneTimeCodeLoginText(
    string Title,
    string Enter,
    string Show,
    string Waiting,
    string Confirm,
    string Expired)
{
    private static readonly Dictionary<string, OneTimeCodeLoginText> Texts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = new(
            "Sign in with a one-time code",
            "Enter the 6-digit code from your signed-in MyDeskViewer Desktop.",
            "Enter this code on your phone. Valid for 15 seconds.",
            "Waiting for approval on your computer...",
            "Allow this phone to sign in to your account? Confirm only if you entered the code yourself.",
            "The code is invalid, already used or expired."),
        ["pl"] = new(
            "Zaloguj się kodem jednorazowym",
            "Wpisz 6-cyfrowy kod z zalogowanego MyDeskViewer Desktop.",
            "Wpisz ten kod na telefonie. Ważny przez 15 sekund.",
            "Oczekiwanie na zatwierdzenie na komputerze...",
            "Zezwolić temu telefonowi na logowanie do Twojego konta? Potwierdź tylko wtedy, gdy samodzielnie wpisano kod.",
            "Kod jest nieprawidłowy, wykorzystany lub wygasł."),
        ["de"] = new(
            "Mit Einmalcode anmelden",
            "Geben Sie den 6-stelligen Code vom angemeldeten MyDeskViewer Desktop ein.",
            "Geben Sie diesen Code auf dem Handy ein. 15 Sekunden gültig.",
            "Warte auf Bestätigung am Computer...",
            "Diesem Handy die Anmeldung erlauben? Nur bestätigen, wenn Sie den Code selbst eingegeben haben.",
            "Der Code ist ungültig, verbraucht oder abgelaufen."),
        ["fr"] = new(
            "Se connecter avec un code à usage unique",
            "Saisissez le code à 6 chiffres de MyDeskViewer Desktop déjà connecté.",
            "Saisissez ce code sur votre téléphone. Valable 15 secondes.",
            "En attente de confirmation sur l’ordinateur...",
            "Autoriser ce téléphone à se connecter à votre compte ? Confirmez uniquement si vous avez saisi le code vous-même.",
            "Le code est invalide, déjà utilisé ou expiré."),
        ["es"] = new(
            "Iniciar sesión con un código de un solo uso",
            "Introduce el código de 6 dígitos de MyDeskViewer Desktop con sesión iniciada.",
            "Introduce este código en el teléfono. Válido durante 15 segundos.",
            "Esperando confirmación en el ordenador...",
            "¿Permitir que este teléfono acceda a tu cuenta? Confirma solo si introdujiste el código tú mismo.",
            "El código no es válido, ya se usó o caducó."),
        ["it"] = new(
            "Accedi con un codice monouso",
            "Inserisci il codice di 6 cifre di MyDeskViewer Desktop già autenticato.",
            "Inserisci questo codice sul telefono. Valido 15 secondi.",
            "In attesa di conferma sul computer...",
            "Consentire a questo telefono di accedere al tuo account? Conferma solo se hai inserito tu il codice.",
            "Il codice non è valido, è già stato usato o è scaduto."),
        ["pt"] = new(
            "Iniciar sessão com um código de utilização única",
            "Introduza o código de 6 dígitos do MyDeskViewer Desktop com sessão iniciada.",
            "Introduza este código no telefone. Válido durante 15 segundos.",
            "A aguardar confirmação no computador...",
            "Permitir que este telefone entre na sua conta? Confirme apenas se introduziu o código.",
            "O código é inválido, já foi utilizado ou expirou."),
        ["ja"] = new(
            "ワンタイムコードでログイン",
            "ログイン済みの MyDeskViewer Desktop に表示された6桁のコードを入力してください。",
            "このコードをスマートフォンに入力してください。有効期限は15秒です。",
            "コンピューターでの承認を待っています...",
            "このスマートフォンからアカウントへのログインを許可しますか？自分でコードを入力した場合のみ承認してください。",
            "コードが無効、使用済み、または期限切れです。"),
        ["zh"] = new(
            "使用一次性代码登录",
            "输入已登录的 MyDeskViewer Desktop 上显示的6位数字代码。",
            "在手机上输入此代码，有效期为15秒。",
            "正在等待电脑批准...",
            "允许此手机登录您的账户吗？仅在您本人输入代码时确认。",
            "代码无效、已使用或已过期。"),
        ["ru"] = new(
            "Войти с одноразовым кодом",
            "Введите 6-значный код из MyDeskViewer Desktop, где выполнен вход.",
            "Введите этот код на телефоне. Действует 15 секунд.",
            "Ожидание подтверждения на компьютере...",
            "Разрешить этому телефону войти в ваш аккаунт? Подтвердите, только если сами ввели код.",
            "Код неверен, уже использован или истёк."),
        ["uk"] = new(
            "Увійти з одноразовим кодом",
            "Введіть 6-значний код із MyDeskViewer Desktop, де виконано вхід.",
            "Введіть цей код на телефоні. Дійсний 15 секунд.",
            "Очікування підтвердження на комп’ютері...",
            "Дозволити цьому телефону увійти до вашого облікового запису? Підтверджуйте лише якщо самі ввели код.",
            "Код недійсний, уже використаний або прострочений."),
        ["cs"] = new(
            "Přihlásit se jednorázovým kódem",
            "Zadejte 6místný kód z přihlášeného MyDeskViewer Desktop.",
            "Zadejte tento kód v telefonu. Platí 15 sekund.",
            "Čeká se na potvrzení v počítači...",
            "Povolit tomuto telefonu přihlášení k vašemu účtu? Potvrďte jen pokud jste kód zadali sami.",
            "Kód je neplatný, použitý nebo vypršel."),
        ["sk"] = new(
            "Prihlásiť sa jednorazovým kódom",
            "Zadajte 6-miestny kód z prihláseného MyDeskViewer Desktop.",
            "Zadajte tento kód v telefóne. Platí 15 sekúnd.",
            "Čaká sa na potvrdenie v počítači...",
            "Povoliť tomuto telefónu prihlásenie do vášho účtu? Potvrďte iba ak ste kód zadali sami.",
            "Kód je neplatný, použitý alebo vypršal."),
        ["nl"] = new(
            "Aanmelden met een eenmalige code",
            "Voer de 6-cijferige code van de aangemelde MyDeskViewer Desktop in.",
            "Voer deze code op uw telefoon in. 15 seconden geldig.",
            "Wachten op goedkeuring op de computer...",
            "Deze telefoon toegang tot uw account geven? Bevestig alleen als u zelf de code hebt ingevoerd.",
            "De code is ongeldig, gebruikt of verlopen."),
        ["ko"] = new(
            "일회용 코드로 로그인",
            "로그인된 MyDeskViewer Desktop의 6자리 코드를 입력하세요.",
            "휴대전화에 이 코드를 입력하세요. 15초 동안 유효합니다.",
            "컴퓨터의 승인을 기다리는 중...",
            "이 휴대전화의 계정 로그인을 허용하시겠습니까? 직접 코드를 입력한 경우에만 승인하세요.",
            "코드가 잘못되었거나 이미 사용되었거나 만료되었습니다."),
        ["tr"] = new(
            "Tek kullanımlık kodla oturum aç",
            "Oturum açılmış MyDeskViewer Desktop üzerindeki 6 haneli kodu girin.",
            "Bu kodu telefonunuza girin. 15 saniye geçerlidir.",
            "Bilgisayarda onay bekleniyor...",
            "Bu telefonun hesabınıza giriş yapmasına izin verilsin mi? Yalnızca kodu siz girdiyseniz onaylayın.",
            "Kod geçersiz, kullanılmış veya süresi dolmuş."),
        ["ar"] = new(
            "تسجيل الدخول برمز لمرة واحدة",
            "أدخل الرمز المكون من 6 أرقام من MyDeskViewer Desktop المسجل دخوله.",
            "أدخل هذا الرمز على هاتفك. صالح لمدة 15 ثانية.",
            "بانتظار الموافقة على الكمبيوتر...",
            "هل تسمح لهذا الهاتف بتسجيل الدخول إلى حسابك؟ وافق فقط إذا أدخلت الرمز بنفسك.",
            "الرمز غير صالح أو مستخدم أو منتهي الصلاحية."),
        ["he"] = new(
            "כניסה באמצעות קוד חד-פעמי",
            "הזינו את הקוד בן 6 הספרות מ-MyDeskViewer Desktop המחובר לחשבון.",
            "הזינו קוד זה בטלפון. תקף ל-15 שניות.",
            "ממתין לאישור במחשב...",
            "לאפשר לטלפון הזה להיכנס לחשבון שלך? יש לאשר רק אם הזנת את הקוד בעצמך.",
            "הקוד אינו תקין, כבר נוצל או פג תוקפו."),
        ["fa"] = new(
            "ورود با کد یک\u200Cبارمصرف",
            "کد ۶ رقمی MyDeskViewer Desktop را که به حساب وارد شده است، وارد کنید.",
            "این کد را در تلفن وارد کنید. اعتبار ۱۵ ثانیه.",
            "در انتظار تأیید در رایانه...",
            "به این تلفن اجازه ورود به حساب داده شود؟ فقط اگر خودتان کد را وارد کرده\u200Cاید تأیید کنید.",
            "کد نامعتبر، استفاده\u200Cشده یا منقضی است."),
        ["da"] = new(
            "Log ind med en engangskode",
            "Indtast den 6-cifrede kode fra MyDeskViewer Desktop, hvor du er logget ind.",
            "Indtast koden på din telefon. Gyldig i 15 sekunder.",
            "Venter på godkendelse på computeren...",
            "Tillad denne telefon at logge ind på din konto? Bekræft kun, hvis du selv indtastede koden.",
            "Koden er ugyldig, brugt eller udløbet."),
        ["fi"] = new(
            "Kirjaudu kertakäyttökoodilla",
            "Syötä kirjautuneessa MyDeskViewer Desktopissa näkyvä 6-numeroinen koodi.",
            "Syötä koodi puhelimeen. Voimassa 15 sekuntia.",
            "Odotetaan hyväksyntää tietokoneella...",
            "Sallitaanko tämän puhelimen kirjautua tilillesi? Hyväksy vain, jos syötit koodin itse.",
            "Koodi on virheellinen, käytetty tai vanhentunut."),
        ["is"] = new(
            "Skrá inn með einnota kóða",
            "Sláðu inn 6 stafa kóðann úr MyDeskViewer Desktop þar sem þú ert skráð(ur) inn.",
            "Sláðu þennan kóða inn í símann. Gildir í 15 sekúndur.",
            "Bíð eftir staðfestingu í tölvunni...",
            "Leyfa þessum síma að skrá sig inn á reikninginn þinn? Staðfestu aðeins ef þú slóst kóðann inn sjálf(ur).",
            "Kóðinn er ógildur, notaður eða útrunninn."),
        ["ga"] = new(
            "Sínigh isteach le cód aonuaire",
            "Cuir isteach an cód 6 ndigit ó MyDeskViewer Desktop atá sínithe isteach.",
            "Cuir an cód seo isteach ar an bhfón. Bailí ar feadh 15 shoicind.",
            "Ag fanacht le ceadú ar an ríomhaire...",
            "An gceadófar don fhón seo síniú isteach i do chuntas? Deimhnigh má chuir tú féin an cód isteach.",
            "Tá an cód neamhbhailí, úsáidte nó imithe in éag."),
        ["ro"] = new(
            "Autentificare cu un cod de unică folosință",
            "Introduceți codul de 6 cifre din MyDeskViewer Desktop deja autentificat.",
            "Introduceți codul pe telefon. Valabil 15 secunde.",
            "Se așteaptă aprobarea pe computer...",
            "Permiteți acestui telefon să se conecteze la cont? Confirmați numai dacă ați introdus personal codul.",
            "Codul este invalid, utilizat sau expirat."),
        ["hi"] = new(
            "एक बार इस्तेमाल होने वाले कोड से साइन इन करें",
            "साइन इन किए हुए MyDeskViewer Desktop से 6 अंकों का कोड डालें।",
            "यह कोड अपने फ़ोन में डालें। 15 सेकंड तक मान्य।",
            "कंप्यूटर पर अनुमति की प्रतीक्षा है...",
            "इस फ़ोन को अपने खाते में साइन इन करने दें? तभी पुष्टि करें जब आपने खुद कोड डाला हो।",
            "कोड अमान्य है, इस्तेमाल हो चुका है या समाप्त हो गया है।"),
        ["bn"] = new(
            "একবার ব্যবহারযোগ্য কোড দিয়ে সাইন ইন করুন",
            "সাইন ইন করা MyDeskViewer Desktop থেকে ৬ অঙ্কের কোড লিখুন।",
            "ফোনে এই কোড লিখুন। ১৫ সেকেন্ড বৈধ।",
            "কম্পিউটারে অনুমোদনের অপেক্ষায়...",
            "এই ফোনকে আপনার অ্যাকাউন্টে সাইন ইন করতে দেবেন? নিজে কোড লিখলে তবেই অনুমোদন করুন।",
            "কোডটি অবৈধ, ব্যবহৃত বা মেয়াদোত্তীর্ণ।"),
        ["vi"] = new(
            "Đăng nhập bằng mã dùng một lần",
            "Nhập mã 6 chữ số từ MyDeskViewer Desktop đã đăng nhập.",
            "Nhập mã này trên điện thoại. Có hiệu lực 15 giây.",
            "Đang chờ phê duyệt trên máy tính...",
            "Cho phép điện thoại này đăng nhập vào tài khoản? Chỉ xác nhận nếu chính bạn đã nhập mã.",
            "Mã không hợp lệ, đã dùng hoặc hết hạn."),
        ["id"] = new(
            "Masuk dengan kode sekali pakai",
            "Masukkan kode 6 digit dari MyDeskViewer Desktop yang sudah masuk.",
            "Masukkan kode ini di ponsel. Berlaku 15 detik.",
            "Menunggu persetujuan di komputer...",
            "Izinkan ponsel ini masuk ke akun Anda? Konfirmasi hanya jika Anda sendiri memasukkan kode.",
            "Kode tidak valid, sudah digunakan atau kedaluwarsa."),
        ["th"] = new(
            "ลงชื่อเข้าใช้ด้วยรหัสครั้งเดียว",
            "ป้อนรหัส 6 หลักจาก MyDeskViewer Desktop ที่ลงชื่อเข้าใช้อยู่",
            "ป้อนรหัสนี้บนโทรศัพท์ ใช้ได้ 15 วินาที",
            "กำลังรอการอนุมัติบนคอมพิวเตอร์...",
            "อนุญาตให้โทรศัพท์นี้ลงชื่อเข้าใช้บัญชีหรือไม่ ยืนยันเฉพาะเมื่อคุณป้อนรหัสด้วยตนเอง",
            "รหัสไม่ถูกต้อง ถูกใช้แล้ว หรือหมดอายุ"),
        ["el"] = new(
            "Σύνδεση με κωδικό μίας χρήσης",
            "Εισαγάγετε τον εξαψήφιο κωδικό από το συνδεδεμένο MyDeskViewer Desktop.",
            "Εισαγάγετε τον κωδικό στο τηλέφωνο. Ισχύει για 15 δευτερόλεπτα.",
            "Αναμονή έγκρισης στον υπολογιστή...",
            "Να επιτραπεί η σύνδεση αυτού του τηλεφώνου στον λογαριασμό σας; Επιβεβαιώστε μόνο αν εισαγάγατε εσείς τον κωδικό.",
            "Ο κωδικός είναι άκυρος, χρησιμοποιημένος ή έχει λήξει."),
        ["ka"] = new(
            "ერთჯერადი კოდით შესვლა",
            "შეიყვანეთ 6-ნიშნა კოდი ავტორიზებული MyDeskViewer Desktop-იდან.",
            "შეიყვანეთ კოდი ტელეფონში. მოქმედებს 15 წამი.",
            "კომპიუტერზე დადასტურების მოლოდინში...",
            "დაუშვათ ამ ტელეფონიდან თქვენს ანგარიშში შესვლა? დაადასტურეთ მხოლოდ თუ კოდი თავად შეიყვანეთ.",
            "კოდი არასწორია, გამოყენებულია ან ვადაგასულია."),
        ["hy"] = new(
            "Մուտք միանգամյա կոդով",
            "Մուտքագրեք արդեն մուտք գործած MyDeskViewer Desktop-ի 6-նիշ կոդը։",
            "Մուտքագրեք այս կոդը հեռախոսում։ Վավեր է 15 վայրկյան։",
            "Սպասում է համակարգչի հաստատմանը...",
            "Թույլատրե՞լ այս հեռախոսին մուտք գործել ձեր հաշիվ։ Հաստատեք միայն եթե ինքներդ եք մուտքագրել կոդը։",
            "Կոդն անվավեր է, օգտագործված կամ ժամկետանց։"),
        ["af"] = new(
            "Meld aan met ’n eenmalige kode",
            "Voer die 6-syferkode van die aangemelde MyDeskViewer Desktop in.",
            "Voer hierdie kode op jou foon in. Geldig vir 15 sekondes.",
            "Wag vir goedkeuring op die rekenaar...",
            "Laat hierdie foon by jou rekening aanmeld? Bevestig slegs as jy self die kode ingevoer het.",
            "Die kode is ongeldig, gebruik of verval."),
        ["sq"] = new(
            "Hyr me kod njëpërdorimësh",
            "Vendos kodin 6-shifror nga MyDeskViewer Desktop ku ke hyrë.",
            "Vendos këtë kod në telefon. Vlen 15 sekonda.",
            "Në pritje të miratimit në kompjuter...",
            "Të lejohet ky telefon të hyjë në llogarinë tënde? Konfirmo vetëm nëse e ke futur vetë kodin.",
            "Kodi është i pavlefshëm, i përdorur ose i skaduar."),
        ["am"] = new(
            "በአንድ ጊዜ ኮድ ይግቡ",
            "ከገቡበት MyDeskViewer Desktop የ6 አሃዝ ኮድ ያስገቡ።",
            "ይህን ኮድ በስልክዎ ያስገቡ። ለ15 ሰከንዶች ይሰራል።",
            "በኮምፒውተር ላይ ማጽደቅን በመጠበቅ ላይ...",
            "ይህ ስልክ ወደ መለያዎ እንዲገባ ይፈቅዳሉ? ኮዱን እርስዎ ካስገቡ ብቻ ያረጋግጡ።",
            "ኮዱ ልክ አይደለም፣ ተጠቅሟል ወይም ጊዜው አልፏል።"),
        ["eu"] = new(
            "Hasi saioa erabilera bakarreko kodearekin",
            "Sartu saioa hasita duen MyDeskViewer Desktop-eko 6 digituko kodea.",
            "Sartu kode hau telefonoan. 15 segundoz balio du.",
            "Ordenagailuan onarpena jasotzeko zain...",
            "Telefono honi zure kontuan saioa hastea baimendu? Zuk kodea sartu baduzu soilik berretsi.",
            "Kodea baliogabea, erabilia edo iraungita dago."),
        ["bg"] = new(
            "Вход с еднократен код",
            "Въведете 6-цифрения код от MyDeskViewer Desktop, в който сте влезли.",
            "Въведете кода на телефона. Валиден 15 секунди.",
            "Изчакване на потвърждение на компютъра...",
            "Да се позволи ли на този телефон да влезе в акаунта ви? Потвърдете само ако сами сте въвели кода.",
            "Кодът е невалиден, използван или изтекъл."),
        ["fil"] = new(
            "Mag-sign in gamit ang one-time code",
            "Ilagay ang 6-digit na code mula sa naka-sign in na MyDeskViewer Desktop.",
            "Ilagay ang code sa telepono. Balido sa loob ng 15 segundo.",
            "Naghihintay ng pag-apruba sa computer...",
            "Payagan ang teleponong ito na mag-sign in sa account mo? Kumpirmahin lamang kung ikaw ang naglagay ng code.",
            "Hindi wasto, nagamit na o nag-expire ang code."),
        ["km"] = new(
            "ចូលដោយប្រើកូដប្រើម្តង",
            "បញ្ចូលកូដ 6 ខ្ទង់ពី MyDeskViewer Desktop ដែលបានចូលរួច។",
            "បញ្ចូលកូដនេះនៅលើទូរសព្ទ។ មានសុពលភាព 15 វិនាទី។",
            "កំពុងរង់ចាំការអនុម័តនៅលើកុំព្យូទ័រ...",
            "អនុញ្ញាតឱ្យទូរសព្ទនេះចូលគណនីរបស់អ្នកឬ? បញ្ជាក់តែបើអ្នកបានបញ្ចូលកូដដោយខ្លួនឯង។",
            "កូដមិនត្រឹមត្រូវ បានប្រើរួច ឬផុតកំណត់។"),
        ["ta"] = new(
            "ஒருமுறை பயன்படுத்தும் குறியீட்டில் உள்நுழைக",
            "உள்நுழைந்த MyDeskViewer Desktop இலிருந்து 6 இலக்கக் குறியீட்டை உள்ளிடுங்கள்.",
            "இந்தக் குறியீட்டை தொலைபேசியில் உள்ளிடுங்கள். 15 வினாடிகள் செல்லுபடியாகும்.",
            "கணினியில் ஒப்புதலுக்காகக் காத்திருக்கிறது...",
            "இந்தத் தொலைபேசி உங்கள் கணக்கில் உள்நுழைய அனுமதிக்கவா? நீங்களே குறியீட்டை உள்ளிட்டால் மட்டும் உறுதிப்படுத்துங்கள்.",
            "குறியீடு தவறானது, பயன்படுத்தப்பட்டது அல்லது காலாவதியானது."),
        ["sw"] = new(
            "Ingia kwa kutumia msimbo wa mara moja",
            "Ingiza msimbo wa tarakimu 6 kutoka MyDeskViewer Desktop ambayo umeingia.",
            "Ingiza msimbo huu kwenye simu yako. Unatumika kwa sekunde 15.",
            "Inasubiri idhini kwenye kompyuta yako...",
            "Ruhusu simu hii kuingia kwenye akaunti yako? Thibitisha tu ikiwa wewe mwenyewe uliingiza msimbo.",
            "Msimbo si halali, tayari umetumiwa au muda wake umeisha."),
        ["ha"] = new(
            "Shiga da lambar amfani sau ɗaya",
            "Shigar da lambar lambobi 6 daga MyDeskViewer Desktop da ka riga ka shiga.",
            "Shigar da wannan lambar a wayarka. Tana aiki na daƙiƙa 15.",
            "Ana jiran amincewa a kwamfutarka...",
            "A ba wannan wayar izinin shiga asusunka? Tabbatar kawai idan kai da kanka ka shigar da lambar.",
            "Lambar ba daidai ba ce, an riga an yi amfani da ita ko ta ƙare."),
        ["zu"] = new(
            "Ngena ngemvume ngekhodi esetshenziswa kanye",
            "Faka ikhodi enezinombolo eziyisi-6 evela ku-MyDeskViewer Desktop osungene kuyo.",
            "Faka le khodi efonini yakho. Isebenza imizuzwana eyi-15.",
            "Ilinde ukugunyazwa kukhompyutha yakho...",
            "Vumela le foni ingene ku-akhawunti yakho? Qinisekisa kuphela uma kunguwe ofake ikhodi.",
            "Ikhodi ayivumelekile, isivele isetshenzisiwe noma iphelelwe isikhathi."),
        ["so"] = new(
            "Ku gal koodh hal mar la isticmaalo",
            "Geli koodhka 6-da lambar ee MyDeskViewer Desktop ee aad hore u gashay.",
            "Geli koodhkan telefoonkaaga. Wuxuu shaqaynayaa 15 ilbiriqsi.",
            "Waxaa la sugayaa ansixinta kombiyuutarkaaga...",
            "Ma u oggolaanaysaa telefoonkan inuu galo akoonkaaga? Xaqiiji oo keliya haddii aad adigu gelisay koodhka.",
            "Koodhku ma saxna, hore ayaa loo isticmaalay ama wuu dhacay."),
        ["yo"] = new(
            "Wọlé pẹ̀lú kóòdù ẹ̀ẹ̀kan ṣoṣo",
            "Tẹ kóòdù oní-nọ́mbà mẹ́fà láti MyDeskViewer Desktop tí o ti wọlé sí.",
            "Tẹ kóòdù yìí lórí fóònù rẹ. Ó wúlò fún ìṣẹ́jú-àáyá 15.",
            "Ń dúró de ìfọwọ́sí lórí kọ̀ǹpútà rẹ...",
            "Fàyè gba fóònù yìí láti wọlé sí àkọọ́lẹ̀ rẹ? Jẹ́rìí nìkan bí ìwọ fúnra rẹ ló tẹ kóòdù náà.",
            "Kóòdù kò tọ́, a ti lò ó, tàbí àkókò rẹ ti parí."),
        ["ig"] = new(
            "Banye site na koodu otu ojiji",
            "Tinye koodu ọnụọgụ 6 si na MyDeskViewer Desktop ị banyelarị.",
            "Tinye koodu a na ekwentị gị. Ọ dị irè sekọnd 15.",
            "Na-eche nkwado na kọmputa gị...",
            "Kwe ka ekwentị a banye na akaụntụ gị? Kwado naanị ma ọ bụrụ na ọ bụ gị tinyere koodu ahụ.",
            "Koodu ezighi ezi, ejirila ya ma ọ bụ oge ya agwụla."),
        ["xh"] = new(
            "Ngena ngekhowudi esetyenziswa kube kanye",
            "Faka ikhowudi enamanani ama-6 evela kwi-MyDeskViewer Desktop osele ungene kuyo.",
            "Faka le khowudi kwifowuni yakho. Isebenza imizuzwana eli-15.",
            "Kulindwe imvume kwikhompyutha yakho...",
            "Vumela le fowuni ingene kwiakhawunti yakho? Qinisekisa kuphela ukuba nguwe ofake ikhowudi.",
            "Ikhowudi ayisebenzi, sele isetyenzisiwe okanye iphelelwe lixesha."),
        ["sn"] = new(
            "Pinda nekodhi inoshandiswa kamwe chete",
            "Isa kodhi ine manhamba matanhatu kubva kuMyDeskViewer Desktop yawakapinda mairi.",
            "Isa kodhi iyi pafoni yako. Inoshanda kwemasekonzi 15.",
            "Kumirira mvumo pakomputa yako...",
            "Bvumira foni iyi kupinda muakaundi yako here? Simbisa chete kana uriwe waisa kodhi.",
            "Kodhi haisi yechokwadi, yatoshandiswa kana kuti yapera nguva."),
        ["sv"] = new(
            "Logga in med engångskod",
            "Ange den 6-siffriga koden från MyDeskViewer Desktop där du är inloggad.",
            "Ange den här koden på telefonen. Giltig i 15 sekunder.",
            "Väntar på godkännande på datorn...",
            "Tillåta att den här telefonen loggar in på ditt konto? Bekräfta endast om du själv angav koden.",
            "Koden är ogiltig, har redan använts eller gått ut."),
        ["nb"] = new(
            "Logg inn med engangskode",
            "Skriv inn den 6-sifrede koden fra MyDeskViewer Desktop der du er logget inn.",
            "Skriv inn denne koden på telefonen. Gyldig i 15 sekunder.",
            "Venter på godkjenning på datamaskinen...",
            "Tillate at denne telefonen logger inn på kontoen din? Bekreft bare hvis du selv skrev inn koden.",
            "Koden er ugyldig, allerede brukt eller utløpt."),
        ["hu"] = new(
            "Bejelentkezés egyszer használatos kóddal",
            "Adja meg a bejelentkezett MyDeskViewer Desktop alkalmazásban látható 6 számjegyű kódot.",
            "Adja meg ezt a kódot a telefonján. 15 másodpercig érvényes.",
            "Várakozás a számítógépen történő jóváhagyásra...",
            "Engedélyezi ennek a telefonnak a fiókjába való bejelentkezést? Csak akkor erősítse meg, ha Ön adta meg a kódot.",
            "A kód érvénytelen, már felhasználták vagy lejárt."),
        ["hr"] = new(
            "Prijavi se jednokratnim kodom",
            "Unesite šesteroznamenkasti kod iz prijavljenog MyDeskViewer Desktopa.",
            "Unesite ovaj kod na telefonu. Vrijedi 15 sekundi.",
            "Čekanje odobrenja na računalu...",
            "Dopustiti ovom telefonu prijavu na vaš račun? Potvrdite samo ako ste sami unijeli kod.",
            "Kod nije valjan, već je iskorišten ili je istekao."),
        ["sl"] = new(
            "Prijavi se z enkratno kodo",
            "Vnesite 6-mestno kodo iz programa MyDeskViewer Desktop, v katerem ste prijavljeni.",
            "Vnesite to kodo v telefon. Velja 15 sekund.",
            "Čakanje na odobritev v računalniku...",
            "Dovolite temu telefonu prijavo v vaš račun? Potrdite le, če ste kodo vnesli sami.",
            "Koda ni veljavna, je že uporabljena ali je potekla."),
        ["sr"] = new(
            "Пријави се једнократним кодом",
            "Унесите шестоцифрени код из програма MyDeskViewer Desktop у којем сте пријављени.",
            "Унесите овај код на телефону. Важи 15 секунди.",
            "Чекање одобрења на рачунару...",
            "Дозволити овом телефону пријаву на ваш налог? Потврдите само ако сте сами унели код.",
            "Код није важећи, већ је искоришћен или је истекао."),
        ["lt"] = new(
            "Prisijungti naudojant vienkartinį kodą",
            "Įveskite 6 skaitmenų kodą iš MyDeskViewer Desktop, kuriame jau prisijungėte.",
            "Įveskite šį kodą telefone. Galioja 15 sekundžių.",
            "Laukiama patvirtinimo kompiuteryje...",
            "Leisti šiam telefonui prisijungti prie jūsų paskyros? Patvirtinkite tik jei patys įvedėte kodą.",
            "Kodas netinkamas, jau panaudotas arba nebegalioja."),
        ["lv"] = new(
            "Pierakstīties ar vienreizēju kodu",
            "Ievadiet 6 ciparu kodu no MyDeskViewer Desktop, kurā esat pierakstījies.",
            "Ievadiet šo kodu tālrunī. Derīgs 15 sekundes.",
            "Gaida apstiprinājumu datorā...",
            "Atļaut šim tālrunim pierakstīties jūsu kontā? Apstipriniet tikai tad, ja pats ievadījāt kodu.",
            "Kods nav derīgs, jau izmantots vai tā derīguma termiņš ir beidzies."),
        ["et"] = new(
            "Logi sisse ühekordse koodiga",
            "Sisesta 6-kohaline kood MyDeskViewer Desktopist, kuhu oled sisse loginud.",
            "Sisesta see kood telefoni. Kehtib 15 sekundit.",
            "Arvutis kinnitamise ootel...",
            "Kas lubada sellel telefonil sinu kontole sisse logida? Kinnita ainult siis, kui sisestasid koodi ise.",
            "Kood on kehtetu, juba kasutatud või aegunud."),
        ["be"] = new(
            "Увайсці з аднаразовым кодам",
            "Увядзіце 6-значны код з MyDeskViewer Desktop, у які вы ўжо ўвайшлі.",
            "Увядзіце гэты код на тэлефоне. Дзейнічае 15 секунд.",
            "Чаканне ўхвалення на камп'ютары...",
            "Дазволіць гэтаму тэлефону ўвайсці ў ваш уліковы запіс? Пацвярджайце толькі калі вы самі ўвялі код.",
            "Код несапраўдны, ужо выкарыстаны або пратэрмінаваны."),
        ["bs"] = new(
            "Prijavi se jednokratnim kodom",
            "Unesite šestocifreni kod iz prijavljenog MyDeskViewer Desktopa.",
            "Unesite ovaj kod na telefonu. Vrijedi 15 sekundi.",
            "Čekanje odobrenja na računaru...",
            "Dozvoliti ovom telefonu prijavu na vaš račun? Potvrdite samo ako ste sami unijeli kod.",
            "Kod je nevažeći, već iskorišten ili istekao."),
        ["mk"] = new(
            "Најави се со еднократен код",
            "Внесете го 6-цифрениот код од MyDeskViewer Desktop каде што сте најавени.",
            "Внесете го овој код на телефонот. Важи 15 секунди.",
            "Се чека одобрување на компјутерот...",
            "Да се дозволи овој телефон да се најави на вашата сметка? Потврдете само ако вие го внесовте кодот.",
            "Кодот е неважечки, веќе искористен или истечен."),
        ["ca"] = new(
            "Inicia sessió amb un codi d'un sol ús",
            "Introduïu el codi de 6 dígits de MyDeskViewer Desktop amb la sessió iniciada.",
            "Introduïu aquest codi al telèfon. Vàlid durant 15 segons.",
            "S'està esperant l'aprovació a l'ordinador...",
            "Voleu permetre que aquest telèfon iniciï sessió al vostre compte? Confirmeu-ho només si heu introduït el codi vosaltres mateixos.",
            "El codi no és vàlid, ja s'ha utilitzat o ha caducat."),
        ["gl"] = new(
            "Iniciar sesión cun código dun só uso",
            "Introduce o código de 6 díxitos de MyDeskViewer Desktop coa sesión iniciada.",
            "Introduce este código no teléfono. Válido durante 15 segundos.",
            "Agardando pola aprobación no ordenador...",
            "Permitir que este teléfono inicie sesión na túa conta? Confirma só se introduciches ti o código.",
            "O código non é válido, xa se usou ou caducou."),
        ["cy"] = new(
            "Mewngofnodi gyda chod untro",
            "Rhowch y cod 6 digid o MyDeskViewer Desktop sydd wedi mewngofnodi.",
            "Rhowch y cod hwn ar eich ffôn. Yn ddilys am 15 eiliad.",
            "Yn aros am gymeradwyaeth ar eich cyfrifiadur...",
            "Caniatáu i'r ffôn hwn fewngofnodi i'ch cyfrif? Cadarnhewch dim ond os mai chi roddodd y cod i mewn.",
            "Mae'r cod yn annilys, wedi'i ddefnyddio eisoes neu wedi dod i ben."),
        ["mt"] = new(
            "Idħol b'kodiċi ta' darba",
            "Daħħal il-kodiċi ta' 6 ċifri minn MyDeskViewer Desktop fejn int illoggjat.",
            "Daħħal dan il-kodiċi fuq it-telefon tiegħek. Validu għal 15-il sekonda.",
            "Qed jistenna approvazzjoni fuq il-kompjuter tiegħek...",
            "Tippermetti lil dan it-telefon jidħol fil-kont tiegħek? Ikkonferma biss jekk daħħalt il-kodiċi int stess.",
            "Il-kodiċi mhuwiex validu, diġà ntuża jew skada."),
        ["lb"] = new(
            "Mat engem Eemolcode umellen",
            "Gitt de 6-stellege Code aus Ärem ugemellte MyDeskViewer Desktop an.",
            "Gitt dëse Code um Handy an. 15 Sekonne gülteg.",
            "Waarden op d'Bestätegung op Ärem Computer...",
            "Dësem Handy erlaben, sech an Ärem Kont unzemellen? Bestätegt nëmmen, wann Dir de Code selwer aginn hutt.",
            "De Code ass ongülteg, scho benotzt oder ofgelaf."),
        ["rm"] = new(
            "S'annunziar cun in code unic",
            "Endatai il code da 6 cifras da MyDeskViewer Desktop nua che Vus essas annunzià.",
            "Endatai quest code sin Voss telefon. Valaivel per 15 secundas.",
            "Spetgond l'approvaziun sin Voss computer...",
            "Permetter a quest telefon da s'annunziar en Voss conto? Confermai mo sche Vus avais endatà sez il code.",
            "Il code è nunvalaivel, gia utilisà u scadì."),
        ["eo"] = new(
            "Ensaluti per unufoja kodo",
            "Enigu la 6-ciferan kodon el via ensalutinta MyDeskViewer Desktop.",
            "Enigu ĉi tiun kodon en via telefono. Valida dum 15 sekundoj.",
            "Atendante aprobon ĉe via komputilo...",
            "Ĉu permesi al ĉi tiu telefono ensaluti en vian konton? Konfirmu nur se vi mem enigis la kodon.",
            "La kodo estas nevalida, jam uzita aŭ eksvalidiĝinta."),
        ["mi"] = new(
            "Takiuru mā te waehere whakamahi kotahi",
            "Tāurutia te waehere 6 mati mai i MyDeskViewer Desktop kua takiuru.",
            "Tāurutia tēnei waehere ki tō waea. Ka mana mō te 15 hēkona.",
            "E tatari ana ki te whakaaetanga i tō rorohiko...",
            "Me whakaae kia takiuru tēnei waea ki tō pūkete? Whakaū anake mēnā nāu ake te waehere i tāuru.",
            "He muhu te waehere, kua whakamahia kē, kua pau rānei tōna mana."),
        ["haw"] = new(
            "Komo me ka pāʻālua hoʻohana hoʻokahi",
            "E hoʻokomo i ka pāʻālua huahelu 6 mai MyDeskViewer Desktop āu i komo ai.",
            "E hoʻokomo i kēia pāʻālua ma kāu kelepona. Kūpono no 15 kekona.",
            "Ke kali nei i ka ʻāpono ma kāu kamepiula...",
            "E ʻae i kēia kelepona e komo i kāu moʻokāki? E hōʻoia wale nō inā nāu ponoʻī i hoʻokomo i ka pāʻālua.",
            "ʻAʻole kūpono ka pāʻālua, ua hoʻohana mua ʻia a i ʻole ua pau kona manawa kūpono."),
        ["sm"] = new(
            "Saini i totonu ma se code e faaaogā faatasi",
            "Tusi le code e 6 numera mai MyDeskViewer Desktop ua uma ona saini i totonu.",
            "Tusi lenei code i lau telefoni. E aogā mo le 15 sekone.",
            "Faatali mo le faamaoniga i lau komepiuta...",
            "Faataga lenei telefoni e saini i lau teugatupe? Faamaonia pe afai na e tusiina lava le code.",
            "E sesē le code, ua uma ona faaaogā pe ua uma lona aogā."),
        ["to"] = new(
            "Hū ʻaki ha kouti ngāue tuʻo taha",
            "Fakahū e kouti fika ʻe 6 mei MyDeskViewer Desktop kuo ʻosi hū ki ai.",
            "Fakahū e kouti ni ʻi hoʻo telefoni. ʻOku ʻaonga ʻi he sekoni ʻe 15.",
            "Tatali ki he tali ʻi hoʻo komipiuta...",
            "Fakangofua e telefoni ni ke hū ki hoʻo ʻakauni? Fakapapauʻi pē kapau naʻá ke fakahū tonu e kouti.",
            "ʻOku hala e kouti, kuo ʻosi ngāueʻaki pe kuo ʻosi hono taimi."),
        ["ht"] = new(
            "Konekte nan kont ak yon kòd pou yon sèl itilizasyon",
            "Antre kòd 6 chif ki soti nan MyDeskViewer Desktop kote ou deja konekte a.",
            "Antre kòd sa a sou telefòn ou. Valab pandan 15 segonn.",
            "Ap tann apwobasyon sou òdinatè ou...",
            "Pèmèt telefòn sa a konekte nan kont ou? Konfime sèlman si se ou menm ki te antre kòd la.",
            "Kòd la pa valab, li deja itilize oswa li ekspire."),
        ["az"] = new(
            "Birdəfəlik kodla daxil ol",
            "Hesaba daxil olduğunuz MyDeskViewer Desktop-dakı 6 rəqəmli kodu daxil edin.",
            "Bu kodu telefonunuzda daxil edin. 15 saniyə etibarlıdır.",
            "Kompüterinizdə təsdiq gözlənilir...",
            "Bu telefonun hesabınıza daxil olmasına icazə verilsin? Yalnız kodu özünüz daxil etmisinizsə təsdiqləyin.",
            "Kod etibarsızdır, artıq istifadə olunub və ya müddəti bitib."),
        ["kk"] = new(
            "Бір реттік кодпен кіру",
            "Тіркелгіге кірілген MyDeskViewer Desktop бағдарламасындағы 6 цифрлы кодты енгізіңіз.",
            "Осы кодты телефоныңызға енгізіңіз. 15 секунд жарамды.",
            "Компьютеріңізде мақұлдау күтілуде...",
            "Осы телефонға тіркелгіңізге кіруге рұқсат берілсін бе? Кодты өзіңіз енгізген болсаңыз ғана растаңыз.",
            "Код жарамсыз, бұрын пайдаланылған немесе мерзімі аяқталған."),
        ["uz"] = new(
            "Bir martalik kod bilan kirish",
            "Hisobga kirilgan MyDeskViewer Desktop dasturidagi 6 xonali kodni kiriting.",
            "Ushbu kodni telefoningizga kiriting. 15 soniya amal qiladi.",
            "Kompyuteringizda tasdiqlash kutilmoqda...",
            "Ushbu telefonga hisobingizga kirishga ruxsat berilsinmi? Kodni o‘zingiz kiritgan bo‘lsangizgina tasdiqlang.",
            "Kod yaroqsiz, avval ishlatilgan yoki amal qilish muddati tugagan."),
        ["ky"] = new(
            "Бир жолку код менен кирүү",
            "Каттоо эсеби ачылган MyDeskViewer Desktop программасындагы 6 цифралуу кодду киргизиңиз.",
            "Бул кодду телефонуңузга киргизиңиз. 15 секунд жарактуу.",
            "Компьютериңизде ырастоо күтүлүүдө...",
            "Бул телефонго каттоо эсебиңизге кирүүгө уруксат берилсинби? Кодду өзүңүз киргизген болсоңуз гана ырастаңыз.",
            "Код жараксыз, колдонулган же мөөнөтү аяктаган."),
        ["tg"] = new(
            "Воридшавӣ бо рамзи якдафъаина",
            "Рамзи 6-рақамаро аз MyDeskViewer Desktop, ки дар он ворид шудаед, ворид кунед.",
            "Ин рамзро дар телефон ворид кунед. 15 сония эътибор дорад.",
            "Интизори тасдиқ дар компютери шумо...",
            "Ба ин телефон барои воридшавӣ ба ҳисоби шумо иҷозат дода шавад? Танҳо агар рамзро худатон ворид карда бошед, тасдиқ кунед.",
            "Рамз беэътибор аст, аллакай истифода шудааст ё муҳлаташ гузаштааст."),
        ["tk"] = new(
            "Bir gezeklik kod bilen gir",
            "Hasaba girilen MyDeskViewer Desktop programmasyndaky 6 sanly kody giriziň.",
            "Şu kody telefonyňyza giriziň. 15 sekunt güýjünde.",
            "Kompýuteriňizde tassyklama garaşylýar...",
            "Bu telefona hasabyňyza girmäge rugsat berilsinmi? Diňe kody özüňiz girizen bolsaňyz tassyklaň.",
            "Kod nädogry, eýýäm ulanylan ýa-da möhleti gutaran."),
        ["mn"] = new(
            "Нэг удаагийн кодоор нэвтрэх",
            "Нэвтэрсэн MyDeskViewer Desktop дээрх 6 оронтой кодыг оруулна уу.",
            "Энэ кодыг утсандаа оруулна уу. 15 секунд хүчинтэй.",
            "Компьютер дээр баталгаажуулахыг хүлээж байна...",
            "Энэ утсыг таны бүртгэлд нэвтрэхийг зөвшөөрөх үү? Та өөрөө код оруулсан бол л баталгаажуулна уу.",
            "Код хүчингүй, ашиглагдсан эсвэл хугацаа нь дууссан."),
        ["ne"] = new(
            "एकपटक प्रयोग हुने कोडबाट साइन इन",
            "साइन इन गरिएको MyDeskViewer Desktop बाट 6 अङ्कको कोड प्रविष्ट गर्नुहोस्।",
            "यो कोड फोनमा प्रविष्ट गर्नुहोस्। 15 सेकेन्ड मान्य छ।",
            "कम्प्युटरमा स्वीकृतिको प्रतीक्षा गर्दै...",
            "यो फोनलाई तपाईंको खातामा साइन इन गर्न अनुमति दिने? तपाईंले आफैँ कोड प्रविष्ट गर्नुभएको अवस्थामा मात्र पुष्टि गर्नुहोस्।",
            "कोड अमान्य छ, पहिले नै प्रयोग भएको छ वा म्याद सकिएको छ।"),
        ["my"] = new(
            "တစ်ကြိမ်သုံးကုဒ်ဖြင့် အကောင့်ဝင်ရန်",
            "အကောင့်ဝင်ထားသော MyDeskViewer Desktop မှ ဂဏန်း 6 လုံးပါ ကုဒ်ကို ထည့်ပါ။",
            "ဤကုဒ်ကို ဖုန်းတွင် ထည့်ပါ။ 15 စက္ကန့် အကျုံးဝင်သည်။",
            "ကွန်ပျူတာတွင် အတည်ပြုချက်ကို စောင့်နေသည်...",
            "ဤဖုန်းကို သင့်အကောင့်သို့ ဝင်ခွင့်ပြုမလား။ သင်ကိုယ်တိုင် ကုဒ်ထည့်ခဲ့မှသာ အတည်ပြုပါ။",
            "ကုဒ် မမှန်ပါ၊ အသုံးပြုပြီးဖြစ်သည် သို့မဟုတ် သက်တမ်းကုန်သွားသည်။"),
        ["lo"] = new(
            "ເຂົ້າລະບົບດ້ວຍລະຫັດໃຊ້ຄັ້ງດຽວ",
            "ປ້ອນລະຫັດ 6 ຕົວເລກຈາກ MyDeskViewer Desktop ທີ່ເຂົ້າລະບົບແລ້ວ.",
            "ປ້ອນລະຫັດນີ້ໃນໂທລະສັບ. ໃຊ້ໄດ້ 15 ວິນາທີ.",
            "ກຳລັງລໍຖ້າການອະນຸມັດໃນຄອມພິວເຕີ...",
            "ອະນຸຍາດໃຫ້ໂທລະສັບນີ້ເຂົ້າບັນຊີຂອງທ່ານບໍ? ຢືນຢັນສະເພາະເມື່ອທ່ານປ້ອນລະຫັດດ້ວຍຕົນເອງ.",
            "ລະຫັດບໍ່ຖືກຕ້ອງ, ຖືກໃຊ້ແລ້ວ ຫຼືໝົດອາຍຸ."),
        ["ms"] = new(
            "Log masuk dengan kod sekali guna",
            "Masukkan kod 6 digit daripada MyDeskViewer Desktop yang telah dilog masuk.",
            "Masukkan kod ini pada telefon anda. Sah selama 15 saat.",
            "Menunggu kelulusan pada komputer anda...",
            "Benarkan telefon ini log masuk ke akaun anda? Sahkan hanya jika anda sendiri memasukkan kod tersebut.",
            "Kod tidak sah, sudah digunakan atau tamat tempoh."),
        ["si"] = new(
            "එක්වරක් භාවිත කළ හැකි කේතයකින් පුරනය වන්න",
            "පුරනය වී ඇති MyDeskViewer Desktop වෙතින් ඉලක්කම් 6ක කේතය ඇතුළත් කරන්න.",
            "මෙම කේතය ඔබේ දුරකථනයේ ඇතුළත් කරන්න. තත්පර 15ක් වලංගුයි.",
            "ඔබේ පරිගණකයේ අනුමැතිය සඳහා රැඳී සිටිමින්...",
            "මෙම දුරකථනයට ඔබේ ගිණුමට පුරනය වීමට අවසර දෙන්නද? ඔබම කේතය ඇතුළත් කළේ නම් පමණක් තහවුරු කරන්න.",
            "කේතය වලංගු නැත, දැනටමත් භාවිත කර ඇත හෝ කල් ඉකුත් වී ඇත."),
        ["kmr"] = new(
            "Bi koda yekcarî têkeve",
            "Koda 6 hejmarî ya MyDeskViewer Desktop a ku hûn tê de têketine binivîsin.",
            "Vê kodê li ser telefona xwe binivîsin. 15 çirke derbasdar e.",
            "Li benda pejirandinê li ser kompîtura we ye...",
            "Destûr bidin ku ev telefon têkeve hesabê we? Tenê heke we bi xwe kod nivîsîbe piştrast bikin.",
            "Kod nederbasdar e, jixwe hatiye bikaranîn an dema wê bi dawî bûye."),
        ["ps"] = new(
            "په یو ځل کارېدونکي کوډ ننوځئ",
            "له هغه MyDeskViewer Desktop څخه 6 عددي کوډ دننه کړئ چې پکې ننوتلي یاست.",
            "دا کوډ په خپل تلیفون کې دننه کړئ. د 15 ثانیو لپاره معتبر دی.",
            "ستاسو په کمپیوټر کې د تایید په تمه...",
            "دې تلیفون ته ستاسو حساب ته د ننوتلو اجازه ورکړئ؟ یوازې هغه وخت تایید کړئ چې کوډ مو خپله دننه کړی وي.",
            "کوډ ناسم دی، مخکې کارول شوی یا یې موده پای ته رسېدلې."),
        ["ug"] = new(
            "بىر قېتىملىق كود بىلەن كىرىش",
            "كىرگەن MyDeskViewer Desktop دىكى 6 خانىلىق كودنى كىرگۈزۈڭ.",
            "بۇ كودنى تېلېفونىڭىزغا كىرگۈزۈڭ. 15 سېكۇنت ئىناۋەتلىك.",
            "كومپيۇتېرىڭىزدىكى تەستىقنى كۈتۈۋاتىدۇ...",
            "بۇ تېلېفوننىڭ ھېساباتىڭىزغا كىرىشىگە رۇخسەت قىلامسىز؟ كودنى ئۆزىڭىز كىرگۈزگەن بولسىڭىزلا تەستىقلاڭ.",
            "كود ئىناۋەتسىز، ئىشلىتىلگەن ياكى ۋاقتى توشقان."),
        ["gu"] = new(
            "એક વખતના કોડથી સાઇન ઇન કરો",
            "તમે સાઇન ઇન કરેલા MyDeskViewer Desktop માંથી 6 અંકનો કોડ દાખલ કરો.",
            "આ કોડ તમારા ફોનમાં દાખલ કરો. 15 સેકન્ડ માટે માન્ય છે.",
            "તમારા કમ્પ્યુટર પર મંજૂરીની રાહ જોઈ રહ્યાં છીએ...",
            "શું આ ફોનને તમારા ખાતામાં સાઇન ઇન કરવાની મંજૂરી આપવી છે? તમે જાતે કોડ દાખલ કર્યો હોય તો જ પુષ્ટિ કરો.",
            "કોડ અમાન્ય છે, પહેલેથી વપરાયો છે અથવા તેની સમયમર્યાદા સમાપ્ત થઈ છે."),
        ["mr"] = new(
            "एकदाच वापरता येणाऱ्या कोडने साइन इन करा",
            "साइन इन केलेल्या MyDeskViewer Desktop मधील 6 अंकी कोड प्रविष्ट करा.",
            "हा कोड तुमच्या फोनवर प्रविष्ट करा. 15 सेकंदांसाठी वैध.",
            "तुमच्या संगणकावर मंजुरीची प्रतीक्षा...",
            "या फोनला तुमच्या खात्यात साइन इन करण्यास परवानगी द्यायची का? तुम्ही स्वतः कोड प्रविष्ट केला असेल तरच पुष्टी करा.",
            "कोड अवैध आहे, आधीच वापरला गेला आहे किंवा त्याची मुदत संपली आहे."),
        ["pa"] = new(
            "ਇੱਕ ਵਾਰ ਵਰਤਣ ਵਾਲੇ ਕੋਡ ਨਾਲ ਸਾਈਨ ਇਨ ਕਰੋ",
            "ਸਾਈਨ ਇਨ ਕੀਤੇ MyDeskViewer Desktop ਤੋਂ 6 ਅੰਕਾਂ ਦਾ ਕੋਡ ਦਰਜ ਕਰੋ।",
            "ਇਹ ਕੋਡ ਆਪਣੇ ਫ਼ੋਨ ਉੱਤੇ ਦਰਜ ਕਰੋ। 15 ਸਕਿੰਟਾਂ ਲਈ ਵੈਧ ਹੈ।",
            "ਤੁਹਾਡੇ ਕੰਪਿਊਟਰ ਉੱਤੇ ਮਨਜ਼ੂਰੀ ਦੀ ਉਡੀਕ...",
            "ਕੀ ਇਸ ਫ਼ੋਨ ਨੂੰ ਤੁਹਾਡੇ ਖਾਤੇ ਵਿੱਚ ਸਾਈਨ ਇਨ ਕਰਨ ਦੀ ਇਜਾਜ਼ਤ ਦੇਣੀ ਹੈ? ਸਿਰਫ਼ ਤਾਂ ਹੀ ਪੁਸ਼ਟੀ ਕਰੋ ਜੇ ਤੁਸੀਂ ਖ਼ੁਦ ਕੋਡ ਦਰਜ ਕੀਤਾ ਹੈ।",
            "ਕੋਡ ਅਵੈਧ ਹੈ, ਪਹਿਲਾਂ ਵਰਤਿਆ ਜਾ ਚੁੱਕਾ ਹੈ ਜਾਂ ਮਿਆਦ ਪੁੱਗ ਗਈ ਹੈ।"),
        ["kn"] = new(
            "ಒಮ್ಮೆ ಬಳಸುವ ಕೋಡ್\u200Cನೊಂದಿಗೆ ಸೈನ್ ಇನ್ ಮಾಡಿ",
            "ನೀವು ಸೈನ್ ಇನ್ ಮಾಡಿದ MyDeskViewer Desktop ನಿಂದ 6 ಅಂಕಿಯ ಕೋಡ್ ನಮೂದಿಸಿ.",
            "ಈ ಕೋಡ್ ಅನ್ನು ನಿಮ್ಮ ಫೋನ್\u200Cನಲ್ಲಿ ನಮೂದಿಸಿ. 15 ಸೆಕೆಂಡುಗಳವರೆಗೆ ಮಾನ್ಯ.",
            "ನಿಮ್ಮ ಕಂಪ್ಯೂಟರ್\u200Cನಲ್ಲಿ ಅನುಮೋದನೆಗಾಗಿ ಕಾಯಲಾಗುತ್ತಿದೆ...",
            "ಈ ಫೋನ್\u200Cಗೆ ನಿಮ್ಮ ಖಾತೆಯಲ್ಲಿ ಸೈನ್ ಇನ್ ಮಾಡಲು ಅನುಮತಿಸಬೇಕೇ? ನೀವೇ ಕೋಡ್ ನಮೂದಿಸಿದ್ದರೆ ಮಾತ್ರ ದೃಢೀಕರಿಸಿ.",
            "ಕೋಡ್ ಅಮಾನ್ಯವಾಗಿದೆ, ಈಗಾಗಲೇ ಬಳಸಲಾಗಿದೆ ಅಥವಾ ಅದರ ಅವಧಿ ಮುಗಿದಿದೆ."),
        ["ml"] = new(
            "ഒറ്റത്തവണ കോഡ് ഉപയോഗിച്ച് സൈൻ ഇൻ ചെയ്യുക",
            "സൈൻ ഇൻ ചെയ്ത MyDeskViewer Desktop-ൽ നിന്നുള്ള 6 അക്ക കോഡ് നൽകുക.",
            "ഈ കോഡ് ഫോണിൽ നൽകുക. 15 സെക്കൻഡ് സാധുവാണ്.",
            "കമ്പ്യൂട്ടറിൽ അംഗീകാരത്തിനായി കാത്തിരിക്കുന്നു...",
            "ഈ ഫോണിനെ നിങ്ങളുടെ അക്കൗണ്ടിൽ സൈൻ ഇൻ ചെയ്യാൻ അനുവദിക്കണോ? കോഡ് സ്വയം നൽകിയെങ്കിൽ മാത്രം സ്ഥിരീകരിക്കുക.",
            "കോഡ് അസാധുവാണ്, ഇതിനകം ഉപയോഗിച്ചതാണ് അല്ലെങ്കിൽ കാലഹരണപ്പെട്ടു."),
        ["te"] = new(
            "ఒకసారి ఉపయోగించే కోడ్\u200Cతో సైన్ ఇన్ చేయండి",
            "సైన్ ఇన్ చేసిన MyDeskViewer Desktop నుండి 6 అంకెల కోడ్ నమోదు చేయండి.",
            "ఈ కోడ్\u200Cను మీ ఫోన్\u200Cలో నమోదు చేయండి. 15 సెకన్ల వరకు చెల్లుతుంది.",
            "మీ కంప్యూటర్\u200Cలో ఆమోదం కోసం వేచి ఉంది...",
            "ఈ ఫోన్\u200Cను మీ ఖాతాలో సైన్ ఇన్ చేయడానికి అనుమతించాలా? మీరే కోడ్ నమోదు చేస్తే మాత్రమే నిర్ధారించండి.",
            "కోడ్ చెల్లదు, ఇప్పటికే ఉపయోగించబడింది లేదా గడువు ముగిసింది."),
        ["ur"] = new(
            "ایک بار استعمال ہونے والے کوڈ سے سائن ان کریں",
            "سائن ان شدہ MyDeskViewer Desktop سے 6 ہندسوں کا کوڈ درج کریں۔",
            "یہ کوڈ اپنے فون پر درج کریں۔ 15 سیکنڈ تک درست ہے۔",
            "آپ کے کمپیوٹر پر منظوری کا انتظار ہے...",
            "کیا اس فون کو اپنے اکاؤنٹ میں سائن ان کی اجازت دیں؟ صرف اس وقت تصدیق کریں جب آپ نے خود کوڈ درج کیا ہو۔",
            "کوڈ غلط ہے، پہلے استعمال ہو چکا ہے یا اس کی مدت ختم ہو گئی ہے۔"),
        ["or"] = new(
            "ଥରେ ବ୍ୟବହାର ହେଉଥିବା କୋଡ୍\u200Cରେ ସାଇନ୍ ଇନ୍ କରନ୍ତୁ",
            "ସାଇନ୍ ଇନ୍ ହୋଇଥିବା MyDeskViewer Desktop ରୁ 6 ଅଙ୍କର କୋଡ୍ ଦିଅନ୍ତୁ।",
            "ଏହି କୋଡ୍ ଆପଣଙ୍କ ଫୋନ୍\u200Cରେ ଦିଅନ୍ତୁ। 15 ସେକେଣ୍ଡ ପାଇଁ ବୈଧ।",
            "ଆପଣଙ୍କ କମ୍ପ୍ୟୁଟର୍\u200Cରେ ଅନୁମୋଦନ ପାଇଁ ଅପେକ୍ଷା ହେଉଛି...",
            "ଏହି ଫୋନ୍\u200Cକୁ ଆପଣଙ୍କ ଆକାଉଣ୍ଟରେ ସାଇନ୍ ଇନ୍ ଅନୁମତି ଦେବେ କି? ନିଜେ କୋଡ୍ ଦେଇଥିଲେ ମାତ୍ର ନିଶ୍ଚିତ କରନ୍ତୁ।",
            "କୋଡ୍ ଅବୈଧ, ପୂର୍ବରୁ ବ୍ୟବହୃତ କିମ୍ବା ମିଆଦ ଶେଷ।"),
        ["as"] = new(
            "এবাৰ ব্যৱহাৰযোগ্য ক'ডেৰে ছাইন ইন কৰক",
            "ছাইন ইন কৰা MyDeskViewer Desktop-ৰ পৰা 6 অংকৰ ক'ড দিয়ক।",
            "এই ক'ড আপোনাৰ ফোনত দিয়ক। 15 ছেকেণ্ডৰ বাবে বৈধ।",
            "আপোনাৰ কম্পিউটাৰত অনুমোদনৰ বাবে অপেক্ষা কৰা হৈছে...",
            "এই ফোনটোক আপোনাৰ একাউণ্টত ছাইন ইন কৰাৰ অনুমতি দিবনে? নিজে ক'ড দিলে হে নিশ্চিত কৰক।",
            "ক'ড অবৈধ, ইতিমধ্যে ব্যৱহৃত বা ম্যাদ উকলিছে।"),
        ["sa"] = new(
            "एकवारप्रयोग्यसङ्केतेन प्रविशतु",
            "प्रवेशितात् MyDeskViewer Desktop तः 6 अङ्कानां सङ्केतं प्रविशतु।",
            "इमं सङ्केतं स्वदूरभाषे प्रविशतु। 15 सेकण्ड् यावत् वैधः।",
            "स्वसङ्गणके अनुमोदनं प्रतीक्ष्यते...",
            "अस्मै दूरभाषाय भवतः खातायां प्रवेशम् अनुजानातु वा? केवलं स्वयम् सङ्केतं प्रविष्टवान् चेत् पुष्टीकरोतु।",
            "सङ्केतः अवैधः, पूर्वप्रयुक्तः अथवा गतावधिकः।"),
        ["kok"] = new(
            "एकदाच वापरपाच्या कोडान साइन इन करात",
            "साइन इन केल्ल्या MyDeskViewer Desktop तलो 6 अंकांचो कोड घालात.",
            "हो कोड तुमच्या फोनाचेर घालात. 15 सेकंदां खातीर वैध.",
            "तुमच्या संगणकाचेर मान्यतायेची वाट पळयता...",
            "ह्या फोनाक तुमच्या खात्यांत साइन इन करपाची परवानगी दिवची? कोड तुमी स्वतां घातला जाल्यारूच पुष्टी करात.",
            "कोड अवैध, पयलींच वापरला वा ताची मुदत सोंपली."),
        ["mai"] = new(
            "एक बेर उपयोग होमय वाला कोड सँ साइन इन करू",
            "साइन इन कएल MyDeskViewer Desktop सँ 6 अंकक कोड भरू।",
            "ई कोड अपन फोन पर भरू। 15 सेकंड धरि वैध।",
            "अहाँक कंप्यूटर पर अनुमोदनक प्रतीक्षा भऽ रहल अछि...",
            "एहि फोन केँ अहाँक खातामे साइन इन करबाक अनुमति दी? केवल तखने पुष्टि करू जखन अहाँ स्वयं कोड भरल हो।",
            "कोड अवैध अछि, पहिने उपयोग भऽ गेल अछि वा अवधि समाप्त भेल अछि।"),
        ["sd"] = new(
            "هڪ ڀيرو استعمال ٿيندڙ ڪوڊ سان سائن ان ڪريو",
            "سائن ان ٿيل MyDeskViewer Desktop مان 6 انگن وارو ڪوڊ داخل ڪريو.",
            "هي ڪوڊ پنهنجي فون تي داخل ڪريو. 15 سيڪنڊن لاءِ صحيح آهي.",
            "توهان جي ڪمپيوٽر تي منظوري جو انتظار ٿي رهيو آهي...",
            "ڇا هن فون کي توهان جي اڪائونٽ ۾ سائن ان ڪرڻ جي اجازت ڏجي؟ صرف تڏهن تصديق ڪريو جڏهن توهان پاڻ ڪوڊ داخل ڪيو هجي.",
            "ڪوڊ غلط آهي، اڳ ئي استعمال ٿيو آهي يا ان جو مدو ختم ٿيو آهي.")
    };

    /// <summary>
    /// Never returns null: every input, including null, ends at either a matching entry or the
    /// English one. The result is the shared instance from the table, not a copy, so two calls for
    /// the same language return the same reference. Because these are records, the results also
    /// compare equal by value. Nothing is cached per call; each call repeats the normalization and
    /// a single dictionary lookup.
    /// </summary>
    public static OneTimeCodeLoginText ForLanguage(string language)
    {
        // Normalizes the tag in one pass. Null becomes "", surrounding spaces go, the text is
        // lowercased with the invariant culture (so an 'I' is not lowered by Turkish rules), and
        // only the part before the first '-' or '_' is kept. For example, " pt-BR " becomes "pt",
        // "zh_Hans_CN" becomes "zh" and "fil-PH" becomes "fil". Split always returns at least one
        // element, so index 0 is always present. A tag that starts with a separator, such as
        // "-en", leaves "" in that slot and is treated like an empty tag.
        var key = (language ?? "").Trim().ToLowerInvariant().Split(['-', '_'])[0];
        // The lowercasing above matters here: the pattern compares case-sensitively, so "Auto" or
        // "SYSTEM" only match because they were already lowered. Empty, "system", "auto" and
        // "default" all defer to the thread's current UI culture. The culture's
        // TwoLetterISOLanguageName is used as is, without the trimming and splitting, and the
        // case-insensitive table handles its case. For cultures with no two-letter code that name
        // has three letters, which can match keys such as "fil". The invariant culture reports
        // "iv", which has no entry, so it falls through to English on the next line.
        if (key is "" or "system" or "auto" or "default")
            key = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // TryGetValue keeps a miss from throwing, and any key without an entry returns the English
        // record. For example, "xx", "iv" or an unsupported regional-only code gives Texts["en"].
        // The fallback is not logged or reported to the caller, who cannot tell an exact match
        // from a fallback except by comparing against the English instance.
        return Texts.TryGetValue(key, out var text) ? text : Texts["en"];
    }
}
