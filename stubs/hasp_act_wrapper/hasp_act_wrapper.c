/* Stand-in for the vendor's HASP activation wrapper (hasp_act_wrapper_x64.dll) and the activation
 * server it reaches. There is no activation server here: both calls fail, and no V2C is ever
 * produced. aldebex.csproj builds it with gcc into libhasp_act_wrapper.so; aldebex.exe.config maps
 * the DLL name to it for Mono. */

#define NO_ACTIVATION_SERVER 1

int Hasp_act_wrapper_init(const char *host)
{
    return NO_ACTIVATION_SERVER;
}

int Hasp_act_wrapper_v2c(const char *c2v, const char *product_key, char *v2c, int max_size)
{
    return NO_ACTIVATION_SERVER;
}
