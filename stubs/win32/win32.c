/* Stand-in for the Win32 calls of Launch.cs under Mono (mapped by App.config). No Windows DLL
   loads here; GetClientRect answers the client size Mono's Windows Forms holds for the handle. */
#include <stddef.h>

typedef struct { int left, top, right, bottom; } RECT;
void *mono_image_loaded(const char *name);
void *mono_class_from_name(void *image, const char *space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int params);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
void *mono_object_unbox(void *obj);

int SetDllDirectory(const void *path) { return 1; }
void *LoadLibrary(const void *path) { return NULL; }

int GetClientRect(void *hwnd, RECT *r)
{
    void *control = mono_class_from_name(mono_image_loaded("System.Windows.Forms"), "System.Windows.Forms", "Control");
    void *args[] = { &hwnd };
    void *form = mono_runtime_invoke(mono_class_get_method_from_name(control, "FromHandle", 1), NULL, args, NULL);
    if (form == NULL) return 0;
    int *size = mono_object_unbox(mono_runtime_invoke(mono_class_get_method_from_name(control, "get_ClientSize", 0), form, NULL, NULL));
    r->left = r->top = 0;
    r->right = size[0];
    r->bottom = size[1];
    return 1;
}
